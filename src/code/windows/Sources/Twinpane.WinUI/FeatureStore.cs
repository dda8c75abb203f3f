namespace Twinpane.WinUI; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Serialization; public sealed class FeatureStore {
 readonly string _path; Data _data=new();
 public FeatureStore(){ var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Twinpane"); Directory.CreateDirectory(folder); _path=Path.Combine(folder,"features.json"); Load(); }
 public Data Current => _data;
 public void Load(){ try{ if(File.Exists(_path)) _data=JsonSerializer.Deserialize<Data>(File.ReadAllText(_path))??new Data(); }catch(Exception){ _data=new Data(); } }
 public void Save(){ try{ var temp=_path+".tmp"; File.WriteAllText(temp,JsonSerializer.Serialize(_data,new JsonSerializerOptions{WriteIndented=true})); File.Move(temp,_path,true); }catch(Exception ex){ App.Log("Could not save settings: "+ex.Message); } }
 public void AddFavourite(string path){ if(string.IsNullOrWhiteSpace(path))return; if(!_data.Favourites.Contains(path,StringComparer.OrdinalIgnoreCase)){_data.Favourites.Add(path); Save();} }
 public void RemoveFavourite(string path){ _data.Favourites.RemoveAll(item=>string.Equals(item,path,StringComparison.OrdinalIgnoreCase)); Save(); }
 public void SaveWorkspace(string name,string path){ if(string.IsNullOrWhiteSpace(name))return; _data.Workspaces[name]=path; _data.LastWorkspace=name; Save(); }
 public void SetTags(string path,IEnumerable<string> tags){ var list=tags.Where(tag=>!string.IsNullOrWhiteSpace(tag)).Distinct().ToList(); if(list.Count==0)_data.Tags.Remove(path); else _data.Tags[path]=list; Save(); }
 public IReadOnlyList<string> TagsFor(string path)=>_data.Tags.TryGetValue(path,out var tags)?tags:Array.Empty<string>();
 public void SaveSync(string name,string from,string to){ if(string.IsNullOrWhiteSpace(name))return; _data.SyncPairs[name]=new List<string>{from,to}; Save(); }
 public void AddConnection(string path){ if(string.IsNullOrWhiteSpace(path))return; if(!_data.Connections.Contains(path,StringComparer.OrdinalIgnoreCase)){_data.Connections.Add(path); Save();} }
 public void SaveS3(string bucket,string region,string accessKey,string secretKey){ _data.S3Bucket=bucket; _data.S3Region=region; _data.S3AccessKey=accessKey; _data.S3SecretKey=secretKey; Save(); }
 public void SaveFtp(string host,string port,string user,string password){ _data.FtpHost=host; _data.FtpPort=port; _data.FtpUser=user; _data.FtpPassword=password; Save(); }
 public void SetAppearance(string appearance){ _data.Appearance=appearance; Save(); }
 public sealed class Data { public List<string> Favourites { get; set; } = new(); public Dictionary<string,string> Workspaces { get; set; } = new(); public Dictionary<string,List<string>> Tags { get; set; } = new(); public string LastWorkspace { get; set; } = ""; public string Appearance { get; set; } = "system"; public Dictionary<string,List<string>> SyncPairs { get; set; } = new(); public List<string> Connections { get; set; } = new(); public string S3Bucket { get; set; } = ""; public string S3Region { get; set; } = ""; public string S3AccessKey { get; set; } = ""; [JsonConverter(typeof(Protected))] public string S3SecretKey { get; set; } = ""; public string FtpHost { get; set; } = ""; public string FtpPort { get; set; } = ""; public string FtpUser { get; set; } = ""; [JsonConverter(typeof(Protected))] public string FtpPassword { get; set; } = ""; }
 /// <summary>A secret as the settings file keeps it: encrypted for the current Windows user (DPAPI), and as it is where there is no DPAPI; one saved before in plain text still reads.</summary>
 public sealed class Protected : JsonConverter<string> {
 public override string Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options){ var text=reader.GetString()??""; try{ return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text),null,DataProtectionScope.CurrentUser)); }catch(Exception){ return text; } }
 public override void Write(Utf8JsonWriter writer,string value,JsonSerializerOptions options)=>writer.WriteStringValue(OperatingSystem.IsWindows()&&value.Length>0?Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser)):value); }
}
