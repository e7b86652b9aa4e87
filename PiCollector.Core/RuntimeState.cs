/*
 * Declares RuntimeState, four named values for whether the runtime is ready or why not.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using RapidOcrNet;
using static SkiaSharp.SKCodec;

namespace PiCollector.Core;

public enum RuntimeState { Ready, MissingRuntime, IncompletePackage, Unsupported }
