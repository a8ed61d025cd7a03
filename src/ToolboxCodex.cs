/*
 * Rewrites Codex's config.toml so it uses the toolbox provider, leaving every other byte of the
 * file untouched. Apply finds the config folder, holds an exclusive lock file, and passes the
 * decoded text to Update. Update parses the TOML and has Set record each value replacement or
 * insertion as an Edit, then splices the edits into the text. Apply writes the result to a
 * temporary file that only the current user and LocalSystem can open, then swaps it in and keeps a
 * backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Syntax;

namespace ObteRel {
 internal static partial class ToolboxCodex {
  const string ProviderId = "dalritra_toolbox";
  /// <summary>
  /// Strict UTF-8 without a BOM: invalid input bytes throw when decoded, and the written output
  /// carries no BOM.
  /// </summary>
  static readonly UTF8Encoding Utf8 = new UTF8Encoding(false,true);
  /// <summary>
  /// Gives a key part's name whether it is written bare or quoted.
  /// </summary>
  static string KeyPart(BareKeyOrStringValueSyntax part){var bare=part as BareKeySyntax;return bare!=null?bare.Key.Text:((StringValueSyntax)part).Value;}
  /// <summary>
  /// Returns null if the table is null, the name is missing, or the value is not a table, so calls
  /// can be chained.
  /// </summary>
  static TomlTable Child(TomlTable table,string name){object value;return table!=null&&table.TryGetValue(name,out value)?value as TomlTable:null;}
  static string Literal(string value){return new StringValueSyntax(value).Token.Text;}
  static FileSecurity PrivateAccess(){
   // Inheritance is turned off and inherited rules are dropped, so only the two rules added below
   // grant access.
   var value=new FileSecurity();value.SetAccessRuleProtection(true,false);
   using(var identity=WindowsIdentity.GetCurrent())value.AddAccessRule(new FileSystemAccessRule(identity.User,FileSystemRights.FullControl,AccessControlType.Allow));
   value.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),FileSystemRights.FullControl,AccessControlType.Allow));return value;
  }
  /// <summary>
  /// A Length of zero makes the edit a pure insertion at Start.
  /// </summary>
  sealed class Edit {public int Start;public int Length;public string Text;}
  /// <summary>
  /// Sets the root model_provider and model and the provider's table, changing only those values'
  /// spans; every other byte stays. A key the edit can't place (inline or dotted) throws.
  /// </summary>
  internal static string Update(string text,string site,string model,string secret){
   var document=Toml.Parse(text);if(document.HasErrors)throw new InvalidDataException("config.toml 格式错误。");
   var root=Toml.ToModel(document);string newline=text.Contains("\r\n")?"\r\n":"\n";var edits=new List<Edit>();
   // Root keys count only before the first table, so a missing one goes after the last root key.
   int rootEnd=document.KeyValues.ChildrenCount==0?0:document.KeyValues.GetChild(document.KeyValues.ChildrenCount-1).Span.End.Offset+1;
   Set(edits,text,newline,root,document.KeyValues,rootEnd,"model_provider",ProviderId);Set(edits,text,newline,root,document.KeyValues,rootEnd,"model",model);
   var values=new[]{"name",ProviderTemplate.ProviderName,"base_url",site+"/v1","wire_api","responses","experimental_bearer_token",secret};
   // Matches only a standard header with exactly two key parts, bare or quoted; array-of-tables
   // headers are skipped.
   var table=document.Tables.OfType<TableSyntax>().FirstOrDefault(t=>t.Name.DotKeys.ChildrenCount==1&&KeyPart(t.Name.Key)=="model_providers"&&KeyPart(t.Name.DotKeys.GetChild(0).Key)==ProviderId);
   var provider=Child(Child(root,"model_providers"),ProviderId);
   if(table!=null)for(int i=0;i<values.Length;i+=2)Set(edits,text,newline,provider,table.Items,table.Span.End.Offset+1,values[i],values[i+1]);
   else if(provider!=null)throw new InvalidDataException("无法放置现有的供应商定义。");
   else{
    // Adds a blank line before the new table: empty text gets no prefix, text ending in a newline
    // gets one newline, and other text gets two.
    var block=new StringBuilder(text.Length==0?"":text.EndsWith("\n")?newline:newline+newline).Append("[model_providers.").Append(ProviderId).Append("]").Append(newline);
    for(int i=0;i<values.Length;i+=2)block.Append(values[i]).Append(" = ").Append(Literal(values[i+1])).Append(newline);
    edits.Add(new Edit{Start=text.Length,Text=block.ToString()});
   }
   // Edits apply from the end, so earlier offsets stay valid; OrderBy is stable, so inserts at one
   // offset keep their order.
   var result=new StringBuilder(text);
   foreach(var edit in edits.OrderBy(e=>e.Start).Reverse())result.Remove(edit.Start,edit.Length).Insert(edit.Start,edit.Text);
   return result.ToString();
  }
  static void Set(List<Edit> edits,string text,string newline,TomlTable model,SyntaxList<KeyValueSyntax> items,int end,string key,string value){
   var line=items.FirstOrDefault(kv=>kv.Key.DotKeys.ChildrenCount==0&&KeyPart(kv.Key.Key)==key);
   if(line!=null){edits.Add(new Edit{Start=line.Value.Span.Offset,Length=line.Value.Span.Length,Text=Literal(value)});return;}
   // The key exists in the model but not as a plain line in these items, for example as a dotted
   // key, so it has no span to replace.
   if(model!=null&&model.ContainsKey(key))throw new InvalidDataException("无法放置现有的 "+key+" 定义。");
   // Example: if end is 40 and text[39] is not '\n', the last line has no line break, so a newline
   // goes before "key = value".
   edits.Add(new Edit{Start=end,Text=(end>0&&text[end-1]!='\n'?newline:"")+key+" = "+Literal(value)+newline});
  }
  public static void Apply(string site,string model,string secret){
   site=ToolboxAccount.Site(site);model=ProviderTemplate.ModelId(model);
   if(string.IsNullOrWhiteSpace(secret)||secret.Any(char.IsControl))throw new ArgumentException("当前密钥无效，请刷新账户。");
   var home=Environment.GetEnvironmentVariable("CODEX_HOME");if(string.IsNullOrWhiteSpace(home))home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
   home=Directory.CreateDirectory(Path.GetFullPath(home)).FullName;string path=Path.Combine(home,"config.toml"),backup=path+".dalritra.bak";
   string temporary=Path.Combine(home,".dalritra-"+Guid.NewGuid().ToString("N")+".tmp");
   // FileShare.None makes a second Apply fail while this lock is open, and the lock file is
   // deleted when closed.
   using(var guard=new FileStream(path+".dalritra.lock",FileMode.OpenOrCreate,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose)){
    byte[] original=File.Exists(path)?File.ReadAllBytes(path):null;string updated;
    // A leading BOM is dropped before parsing, and any decode or parse failure is rethrown as one
    // InvalidDataException.
    try{updated=Update(original==null?"":Utf8.GetString(original).TrimStart('\uFEFF'),site,model,secret);}
    catch{throw new InvalidDataException("无法更新现有 Codex TOML 配置，请检查 config.toml 的格式。");}
    var access=PrivateAccess();byte[] bytes=Utf8.GetBytes(updated);
    // If the content is unchanged, the private permissions are still applied.
    if(original!=null&&original.SequenceEqual(bytes)){File.SetAccessControl(path,access);return;}
    try{
     // The temporary file gets the private ACL when it is created and is flushed to disk before
     // config.toml is touched.
     using(var file=new FileStream(temporary,FileMode.CreateNew,FileSystemRights.Write,FileShare.None,4096,FileOptions.None,access)){file.Write(bytes,0,bytes.Length);file.Flush(true);}
     if(original==null)File.Move(temporary,path);
     else{
      // Reading the file again catches writers that do not use the lock file, and finally removes
      // the temporary file.
      if(!original.SequenceEqual(File.ReadAllBytes(path)))throw new IOException("Codex 配置已被其他程序更新，请重试。");
      // File.Replace moves the old config to the backup path, and both files end up with the
      // private ACL.
      File.SetAccessControl(path,access);File.Replace(temporary,path,backup);File.SetAccessControl(backup,access);
     }
    }finally{if(File.Exists(temporary))File.Delete(temporary);}
   }
  }
 }
}
