/*
 * Lets the user link this computer to the admin backend, then sync or move it to a new server
 * address from one button. The click handler moves through three stages in order: re-registration
 * after a purge, registration when no registered connection exists, then either a move or a plain
 * sync. The connection record and `Config` are saved to `LocalStore` after each change, so a
 * failed later step still leaves the earlier progress on disk.
 */
using PiCollector.Core;
using System.Security.Cryptography;
namespace PiCollector.App;
internal sealed class ServerForm : Form
{
 public CollectorConfig Config{get;private set;}
 public ServerForm(LocalStore store, CollectorConfig config)
 {
  Config = config;
  Text="连接管理后台"; ClientSize=new Size(580,355); StartPosition=FormStartPosition.CenterParent;
  Font=new Font("Microsoft YaHei UI",10); FormBorderStyle=FormBorderStyle.FixedDialog;
  MaximizeBox=MinimizeBox=false;
  var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),FlowDirection=FlowDirection.TopDown,WrapContents=false};Controls.Add(panel);
  var connection=store.LoadConnection();
  panel.Controls.Add(new Label{Text=connection?.Registered==true?"这台电脑已连接服务器。凭据已保存在本机。更换服务器时改地址后点“检测并同步”。":"接入码在管理后台 → 设备接入页面获取。",AutoSize=true});
  // The address is read-only while a saved connection is unregistered, so a retried registration
  // keeps the URL its saved token was created with.
  panel.Controls.Add(new Label{Text="服务器地址",AutoSize=true,Margin=new Padding(0,15,0,3)});var url=new TextBox{Text=connection?.Url??"https://collector.example",Width=525,ReadOnly=connection!=null&&!connection.Registered};panel.Controls.Add(url);
  panel.Controls.Add(new Label{Text="设备接入码",AutoSize=true,Margin=new Padding(0,12,0,3)});var code=new TextBox{Width=525,UseSystemPasswordChar=true,Enabled=connection?.Registered!=true};panel.Controls.Add(code);
  panel.Controls.Add(new Label{Text="连接后自动上传本机采集记录、姓名修正、电脑编号及状态。\n断网时保留本机记录，恢复连接后补传；不上传截图。",AutoSize=true,Margin=new Padding(0,15,0,10)});
  var status=new Label{AutoSize=true,MaximumSize=new Size(520,0)};panel.Controls.Add(status);
  var buttons=new FlowLayoutPanel{AutoSize=true};
  var connect=new Button{Text=connection?.Registered!=true?"连接服务器":"检测并同步",AutoSize=true};var close=new Button{Text="关闭",AutoSize=true,DialogResult=DialogResult.Cancel};
  buttons.Controls.Add(connect);buttons.Controls.Add(close);panel.Controls.Add(buttons);
  var connecting=false;
  var purged=false;
  // Closing is blocked while the async handler runs, because its later steps still touch the store
  // and controls.
  FormClosing+=(_,e)=>{if(connecting)e.Cancel=true;};
  connect.Click+=async(_,_)=>{
   connecting=true;connect.Enabled=close.Enabled=false;
   try{
    Config.Validate();using var sync=new ServerSync();int count;
    // This branch is reached only after a purge was detected by an earlier click, so the access
    // code is required again.
    if(purged){
     if(string.IsNullOrWhiteSpace(code.Text))throw new ArgumentException("请填写后台提供的设备接入码。");
     // A new `DeviceId` makes the backend treat this computer as a new device, and `EnabledAt`
     // restarts only if the schedule is on.
     var fresh=Config with{DeviceId=Guid.NewGuid().ToString("N"),EnabledAt=Config.ScheduleEnabled?DateTimeOffset.UtcNow:Config.EnabledAt};
     store.SaveConfig(fresh);Config=fresh;
     // The URL is kept, but a fresh 32-byte random token is created and the connection is marked
     // unregistered, so the next block registers it.
     connection=new ServerConnection(connection!.Url,Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),false);
     store.SaveConnection(connection);purged=false;
    }
    if(connection?.Registered!=true){
     if(string.IsNullOrWhiteSpace(code.Text))throw new ArgumentException("请填写后台提供的设备接入码。");
     // The connection is saved before `Register`, so a failed call leaves a non-null connection
     // and `??=` reuses the same token on retry.
     connection??=new ServerConnection(ServerSync.ValidateUrl(url.Text),Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),false);
     store.SaveConnection(connection);
     connection=await sync.Register(connection.Url,code.Text.Trim(),Config,connection.DeviceToken);
     store.SaveConnection(connection);code.Clear();code.Enabled=false;url.ReadOnly=false;connect.Text="检测并同步";
    }
    // The URLs are compared after normalising through `ValidateUrl`, so only a real address change
    // triggers `Move`.
    if(ServerSync.ValidateUrl(url.Text)!=connection.Url){
      (connection,count)=await sync.Move(store,Config,connection,url.Text);
    } else count=await sync.Sync(store,Config,connection,false);
    url.Text=connection.Url;
    status.Text=$"连接正常，已同步 {count} 条待传记录。其余记录会自动补传。";
   }
   catch(IOException ex) when(connection?.Registered==true&&ex.Message.Contains("彻底删除"))
   {
    // The filter matches only a registered connection whose error text reports a complete
    // deletion, and the next click then re-registers.
    purged=true;code.Enabled=true;connect.Text="以新设备重新接入";
    status.Text="后台已彻底删除这台电脑。填写设备接入码后点“以新设备重新接入”，本机会换新的设备标识重新连接；本机未上传的记录会随后补传。";
   }
   catch(Exception ex){status.Text="连接未完成："+ex.Message;}
   finally{connecting=false;connect.Enabled=close.Enabled=true;}
  };
 }
}
