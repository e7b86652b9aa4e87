/*
 * Declares RuntimeState, four named values for whether the runtime is ready or why not.
 */
namespace PiCollector.Core;

public enum RuntimeState { Ready, MissingRuntime, IncompletePackage, Unsupported }
