/*
 * Lets the user schedule one test collection at a UTC+8 date and minute, or cancel an existing
 * one. The caller reads `SelectedTest` when `DialogResult` is OK: a value means schedule it, and
 * null means cancel. Return closes with Cancel and leaves the existing booking unchanged.
 */
using PiCollector.Core;
namespace PiCollector.App;
internal sealed class TestScheduleForm : Form
{
 private readonly DateTimePicker date=new(){Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Width=155};
 private readonly DateTimePicker time=new(){Format=DateTimePickerFormat.Custom,CustomFormat="HH:mm",ShowUpDown=true,Width=100};
 public OneTimeTest? SelectedTest{get;private set;}
 public TestScheduleForm(OneTimeTest? current)
 {
  Text="预约一次定时测试";Font=new Font("Microsoft YaHei UI",10);ClientSize=new Size(570,275);
  FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;
  var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),FlowDirection=FlowDirection.TopDown,WrapContents=false};
  panel.Controls.Add(new Label{Text="选择采集时间（北京时间 / 新加坡时间 UTC+8）",AutoSize=true,Margin=new Padding(0,0,0,16)});
  var row=new FlowLayoutPanel{AutoSize=true};row.Controls.Add(date);row.Controls.Add(time);
  var defaultButton=new Button{Text="2 分钟后",AutoSize=true};defaultButton.Click+=(_,_)=>SetTime(DefaultTime());row.Controls.Add(defaultButton);
  panel.Controls.Add(row);
  // A booking still in the future is shown at its UTC+8 time; a past or missing one falls back to
  // two minutes from now.
  var value=current is{At:var at}&&at>DateTimeOffset.UtcNow?CollectionSchedule.Beijing(at).DateTime:DefaultTime();SetTime(value);
  panel.Controls.Add(new Label{Text="只执行一次，不影响每天四次采集。\n预约会保存在本机，重启软件后仍有效。\n请保持软件运行、电脑未锁屏，Pi Desktop 已登录。",AutoSize=true,Margin=new Padding(0,12,0,12)});
  var buttons=new FlowLayoutPanel{AutoSize=true};
  var ok=new Button{Text="预约测试",AutoSize=true};ok.Click+=(_,_)=>
  {
   // The date comes from one picker and the hour and minute from the other, so seconds are always
   // zero.
   var selected=date.Value.Date.AddHours(time.Value.Hour).AddMinutes(time.Value.Minute);
   // The picked wall time is read as UTC+8 whatever the machine's time zone is, so picking 09:30
   // means 01:30 UTC.
   var scheduled=new DateTimeOffset(selected,CollectionSchedule.BeijingOffset);
   // A past time keeps the dialog open and leaves `SelectedTest` unchanged.
   if(scheduled<=DateTimeOffset.UtcNow){MessageBox.Show("请选择未来的时间。","时间已过");return;}
   SelectedTest=new OneTimeTest("test-"+Guid.NewGuid().ToString("N"),scheduled);DialogResult=DialogResult.OK;
  };
  // Cancelling also returns OK, with a null test, so the caller can tell it apart from Return.
  var cancel=new Button{Text="取消已有预约",AutoSize=true,Enabled=current!=null};cancel.Click+=(_,_)=>{SelectedTest=null;DialogResult=DialogResult.OK;};
  var close=new Button{Text="返回",AutoSize=true,DialogResult=DialogResult.Cancel};
  buttons.Controls.AddRange([ok,cancel,close]);panel.Controls.Add(buttons);Controls.Add(panel);AcceptButton=ok;CancelButton=close;
 }
 private static DateTime DefaultTime()
 {
  // Seconds are dropped, so 14:03:45 becomes 14:05:45 and then 14:05:00.
  var value=CollectionSchedule.Beijing(DateTimeOffset.UtcNow).AddMinutes(2);
  return new DateTime(value.Year,value.Month,value.Day,value.Hour,value.Minute,0);
 }
 /// <summary>
 /// Both pickers get the full value; each one shows only its own part through its format.
 /// </summary>
 private void SetTime(DateTime value){date.Value=value;time.Value=value;}
}
