/*
 * Finds the newest CalneRex-<version>.zip on a public Yandex.Disk folder, with an optional Google
 * Drive folder as fallback, and downloads it into a given directory. FindAndDownloadAsync tries
 * Yandex first. If that fails or finds nothing and a Google folder id is set, it tries Google. The
 * chosen PackageInfo's DownloadUrl is then streamed to disk. Both lookups collect candidates
 * through TryVersion and keep the highest Version. Each request builds its own short-timeout
 * client through CreateClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace FenmeTix
{
 internal sealed class PackageInfo
 {
  /// <summary>
  /// Filled in only after the download succeeds.
  /// </summary>
  public string ArchivePath;
  public string Source;
  public Version Version;
  public string DownloadUrl;
 }
 internal static class UpdateSource
 {
  private const string YandexFolder="https://disk.yandex.ru/d/PUBLIC_FOLDER_KEY";
  /// <summary>
  /// An environment variable can replace the API endpoint; otherwise the public Yandex API is used.
  /// </summary>
  private static string YandexApi=>Environment.GetEnvironmentVariable("EVDEFEN_YANDEX_API")??"https://cloud-api.yandex.net/v1/disk/public/resources";
  private const string GoogleFolderId="";
  public static async Task<PackageInfo>FindAndDownloadAsync(string directory,CancellationToken token)
  {
   PackageInfo info=null;
   try
   {
    info=await FindYandexAsync(token);
   }
   catch
   {
    // Повторный поиск выполняется ниже только при наличии резервного источника.
    if(string.IsNullOrEmpty(GoogleFolderId)||token.IsCancellationRequested)throw;
   }
   if(info==null&&!string.IsNullOrEmpty(GoogleFolderId))
   {
    try{info=await FindGoogleAsync(token);}
    catch(Exception ex){throw new InvalidOperationException("Не удалось получить пакет обновления из интернет-ресурса.",ex);}
   }
   // Null means neither source listed a matching archive, as opposed to a failure.
   if(info==null)return null;
   // The name uses Version.ToString, so version 1.4.2 gives CalneRex-1.4.2.zip. File.Create
   // overwrites an existing file.
   string target=Path.Combine(directory,"CalneRex-"+info.Version+".zip");
   using(HttpClient client=CreateClient())
   using(HttpResponseMessage response=await client.GetAsync(info.DownloadUrl,HttpCompletionOption.ResponseHeadersRead,token))
   {
    response.EnsureSuccessStatusCode();
    using(Stream input=await response.Content.ReadAsStreamAsync())
    using(FileStream output=File.Create(target)){await input.CopyToAsync(output);}
   }
   info.ArchivePath=target;return info;
  }
  private static async Task<PackageInfo>FindYandexAsync(CancellationToken token)
  {
   using(HttpClient client=CreateClient())
   {
    var candidates=new List<PackageInfo>();
    int offset=0;
    while(true)
    {
     // The page size is 100. Offset advances by the number of items actually returned. With total
     // 230, pages of 100, 100 and 30 end at offset 230.
     string uri=YandexApi+"?public_key="+Uri.EscapeDataString(YandexFolder)+"&limit="+100+"&offset="+offset;
     using(HttpResponseMessage response=await client.GetAsync(uri,token))
     {
      response.EnsureSuccessStatusCode();
      string text=await response.Content.ReadAsStringAsync();
      var root=new JavaScriptSerializer().DeserializeObject(text) as System.Collections.Generic.IDictionary<string,object>;
      var embedded=root!=null&&root.ContainsKey("_embedded")?root["_embedded"] as System.Collections.Generic.IDictionary<string,object>:null;
      object[] items=embedded!=null&&embedded.ContainsKey("items")?embedded["items"] as object[]:null;
      // A reply without _embedded.total or an items array is treated as a failed lookup, not as an
      // empty folder.
      if(embedded==null||!embedded.ContainsKey("total")||items==null)throw new InvalidDataException("Яндекс.Диск не вернул список файлов.");
      WalkJson(items,candidates);
      offset+=items.Length;
      int total=Convert.ToInt32(embedded["total"],CultureInfo.InvariantCulture);
      // An empty page also stops the loop, so a wrong total cannot make it spin forever.
      if(items.Length==0||offset>=total)break;
     }
    }
    return candidates.OrderByDescending(x=>x.Version).FirstOrDefault();
   }
  }
  /// <summary>
  /// Walks dictionaries and arrays from JavaScriptSerializer recursively. Any object with a
  /// matching "name" and a "file" key becomes a candidate, and its children are still searched.
  /// </summary>
  private static void WalkJson(object value,List<PackageInfo>result)
  {
   var dictionary=value as System.Collections.Generic.IDictionary<string,object>;
   if(dictionary!=null)
   {
    Version version;
    if(TryVersion(dictionary.ContainsKey("name")?Convert.ToString(dictionary["name"]):null,out version)&&dictionary.ContainsKey("file"))
     result.Add(new PackageInfo{Version=version,DownloadUrl=Convert.ToString(dictionary["file"]),Source="интернет-ресурс"});
    foreach(object child in dictionary.Values)WalkJson(child,result);
   }
   var values=value as object[];
   if(values!=null)foreach(object child in values)WalkJson(child,result);
  }
  private static async Task<PackageInfo>FindGoogleAsync(CancellationToken token)
  {
   string embeddedUri="https://drive.google.com/embeddedfolderview?id="+GoogleFolderId+"#list";
   using(HttpClient client=CreateClient())
   {
    string html=WebUtility.HtmlDecode(await client.GetStringAsync(embeddedUri)).Replace("\\u003d","=").Replace("\\u0026","&").Replace("\\/","/").Replace("\\\"","\"");
    var candidates=new List<PackageInfo>();
    foreach(Match match in Regex.Matches(html,Regex.Escape("CalneRex-")+@"[0-9]+(?:\.[0-9]+){1,3}\.zip",RegexOptions.IgnoreCase))
    {
     Version version;
     if(!TryVersion(match.Value,out version))continue;
     int start=Math.Max(0,match.Index-1200);
     // The window runs from 1200 characters before the name to 300 after it, clipped to the page.
     // A match at index 500 gives start 0 and length 820.
     int length=Math.Min(html.Length-start,match.Index-start+match.Length+300);
     string part=html.Substring(start,length);
     // RightToLeft takes the last id in the window. The /file/d/ form is tried before the id=
     // query form.
     Match id=Regex.Match(part,@"/file/d/([A-Za-z0-9_-]{10,})",RegexOptions.RightToLeft);
     if(!id.Success)id=Regex.Match(part,@"[?&]id=([A-Za-z0-9_-]{10,})",RegexOptions.RightToLeft);
     if(id.Success&&id.Groups[1].Value!="")
      candidates.Add(new PackageInfo{Version=version,Source="интернет-ресурс",DownloadUrl="https://drive.usercontent.google.com/download?id="+id.Groups[1].Value+"&export=download&confirm=t"});
    }
    return candidates.OrderByDescending(x=>x.Version).FirstOrDefault();
   }
  }
  internal static bool TryVersion(string name,out Version version)
  {
   version=null;
   if(string.IsNullOrWhiteSpace(name))return false;
   // Only the file-name part must match in full, with 2 to 4 numeric parts. "x/CalneRex-2.10.zip"
   // gives 2.10, while "CalneRex-3.zip" fails. A part too large for Version also fails.
   Match match=Regex.Match(Path.GetFileName(name),"^"+Regex.Escape("CalneRex-")+@"([0-9]+(?:\.[0-9]+){1,3})\.zip$",RegexOptions.IgnoreCase);
   return match.Success&&Version.TryParse(match.Groups[1].Value,out version);
  }
  private static HttpClient CreateClient()
  {
   // Each lookup and download disposes its own client after use.
   var client=new HttpClient{Timeout=TimeSpan.FromSeconds(12)};
   client.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaRo/1.0");return client;
  }
 }
}
