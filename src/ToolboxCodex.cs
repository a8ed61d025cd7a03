using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Syntax;

namespace ObteRel {
 internal static partial class ToolboxCodex {
  const string ProviderId = "dalritra_toolbox";
  /// <summary>
  /// Invalid UTF-8 throws, and the catch below reports it as a format error.
  /// </summary>
  static readonly UTF8Encoding Utf8 = new UTF8Encoding(false,true);
  static string KeyPart(BareKeyOrStringValueSyntax part){var bare=part as BareKeySyntax;return bare!=null?bare.Key.Text:((StringValueSyntax)part).Value;}
  static TomlTable Child(TomlTable table,string name){object value;return table!=null&&table.TryGetValue(name,out value)?value as TomlTable:null;}
  static string Literal(string value){return new StringValueSyntax(value).Token.Text;}
  static FileSecurity PrivateAccess(){
   // Inherited rules are dropped, so only the current user and SYSTEM keep access.
   var value=new FileSecurity();value.SetAccessRuleProtection(true,false);
   using(var identity=WindowsIdentity.GetCurrent())value.AddAccessRule(new FileSystemAccessRule(identity.User,FileSystemRights.FullControl,AccessControlType.Allow));
   var system=new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),FileSystemRights.FullControl,AccessControlType.Allow);
   value.AddAccessRule(system);return value;
  }
  sealed class Edit {public int Start;public int Length;public string Text;}
  public static void Apply(string site,string model,string secret){
   site=ToolboxAccount.Site(site);model=ProviderTemplate.ModelId(model);
   if(string.IsNullOrWhiteSpace(secret)||secret.Any(char.IsControl))throw new ArgumentException("当前密钥无效，请刷新账户。");
   var home=Environment.GetEnvironmentVariable("CODEX_HOME");if(string.IsNullOrWhiteSpace(home))home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
   home=Directory.CreateDirectory(Path.GetFullPath(home)).FullName;string path=Path.Combine(home,"config.toml"),backup=path+".dalritra.bak";
   string temporary=Path.Combine(home,".dalritra-"+Guid.NewGuid().ToString("N")+".tmp");
   // Opening the lock file with FileShare.None makes a second concurrent Apply fail here instead
   // of interleaving, and DeleteOnClose removes the lock when done.
   using(var guard=new FileStream(path+".dalritra.lock",FileMode.OpenOrCreate,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose)){
    byte[] original=File.Exists(path)?File.ReadAllBytes(path):null;string updated;
    try{updated=Update(original==null?"":Utf8.GetString(original).TrimStart('\uFEFF'),site,model,secret);}
    catch{throw new InvalidDataException("无法更新现有 Codex TOML 配置，请检查 config.toml 的格式。");}
    var access=PrivateAccess();byte[] bytes=Utf8.GetBytes(updated);
    // When the content is unchanged, only the access rules are tightened, with no rewrite or
    // backup.
    if(original!=null&&original.SequenceEqual(bytes)){File.SetAccessControl(path,access);return;}
    try{
     // CreateNew with the access rules applied at creation means the temporary file is never
     // readable by others. Flush(true) pushes it to disk before the swap.
     using(var file=new FileStream(temporary,FileMode.CreateNew,FileSystemRights.Write,FileShare.None,4096,FileOptions.None,access)){file.Write(bytes,0,bytes.Length);file.Flush(true);}
     if(original==null)File.Move(temporary,path);
     else{
      // Re-reading just before the swap aborts if another program changed the file after it was
      // read, rather than overwriting that change.
      if(!original.SequenceEqual(File.ReadAllBytes(path)))throw new IOException("Codex 配置已被其他程序更新，请重试。");
      // File.Replace keeps the previous content as the backup, and the backup gets the same
      // private access rules.
      File.SetAccessControl(path,access);File.Replace(temporary,path,backup);File.SetAccessControl(backup,access);
     }
    }finally{if(File.Exists(temporary))File.Delete(temporary);}
   }
  }
 }
}
