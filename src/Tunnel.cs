/*
 * Runs a bundled network engine as a child process, either as a local HTTP proxy only or also as a
 * system-wide tunnel adapter, and checks that traffic really passes through it. InstallEngine
 * unpacks the embedded binary and verifies its SHA-256 before use, and Start passes the engine a
 * generated JSON config over stdin. The process is placed in a job object that kills it when the
 * handle is closed. Probe and Check then run the system curl against fixed test URLs and record a
 * readable reason in LastFailure when a check fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

internal sealed class Tunnel : IDisposable{
 /// <summary>
 /// Uppercase hex with no dashes, the same format Hash returns, so the two compare as plain
 /// strings.
 /// </summary>
 const string Digest="6D35E8635C7956F69CDD63ABFCDAEE1CE6937F176A34458F05C7B0AE0CE6D926";
 /// <summary>
 /// Random per instance; it is the password of the "check" user on the loopback HTTP inbound, which
 /// only Check uses.
 /// </summary>
 readonly string password=Guid.NewGuid().ToString("N");
 IntPtr job;Process process;int port;bool systemMode;
 [DllImport("kernel32",SetLastError=true)]static extern IntPtr CreateJobObject(IntPtr security,string name);
 [DllImport("kernel32",SetLastError=true)]static extern bool SetInformationJobObject(IntPtr job,int cls,IntPtr buffer,uint length);
 [DllImport("kernel32",SetLastError=true)]static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
 [DllImport("kernel32")]static extern bool CloseHandle(IntPtr handle);
 internal bool Alive{get{return process!=null&&!process.HasExited;}}
 internal static string Hash(string file){using(var hash=SHA256.Create())using(var stream=File.OpenRead(file))return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","");}
 internal static string InstallEngine(){
  var programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
  var directory=Path.Combine(programFiles,"VPNBox","1.12.22");Directory.CreateDirectory(directory);
  var target=Path.Combine(directory,"sing-box.exe");
  // An existing binary is reused only if its hash matches; otherwise it is rebuilt from the
  // resource.
  if(File.Exists(target)&&Hash(target)==Digest)return target;
  // The binary is decompressed into a uniquely named temp file and verified there, so the target
  // is never left holding unverified or half-written content.
  var partial=Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");
  try{
   using(var embedded=Assembly.GetExecutingAssembly().GetManifestResourceStream("engine.gz"))
   using(var compressed=new GZipStream(embedded,CompressionMode.Decompress))
   using(var output=File.Create(partial))compressed.CopyTo(output);
   if(Hash(partial)!=Digest)throw new InvalidDataException();
   if(File.Exists(target))File.Replace(partial,target,null);else File.Move(partial,target);
  }
  finally{File.Delete(partial);}
  return target;
 }
 internal string LastFailure{get;private set;}
 internal void Start(string exe,object outbound,bool systemTunnel){
  systemMode=systemTunnel;
  // Shallow copy, so the caller's dictionary keeps its original server and has no bind_interface
  // added; it must hold a string "server" and an int "server_port".
  var current=new Dictionary<string,object>((Dictionary<string,object>)outbound);
  var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
  // Port 0 lets the OS pick a free loopback port; the listener is closed so the engine can bind
  // that port itself.
  port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
  var inbounds=new List<object>{new{type="http",tag="check",listen="127.0.0.1",listen_port=port,users=new[]{new{username="check",password=password}}}};
  if(systemTunnel){
   var addresses=Dns.GetHostAddresses((string)current["server"]);
   // Ordering by the bool puts IPv4 addresses first (false sorts before true).
   var server=addresses.OrderBy(a=>a.AddressFamily!=AddressFamily.InterNetwork).First();
   using(var socket=new Socket(server.AddressFamily,SocketType.Dgram,ProtocolType.Udp)){
    // Connecting a UDP socket sends nothing but picks a route, so LocalEndPoint shows which local
    // address, and so which interface, reaches the server.
    socket.Connect(server,(int)current["server_port"]);
    var local=((IPEndPoint)socket.LocalEndPoint).Address;
    var network=NetworkInterface.GetAllNetworkInterfaces().First(n=>n.GetIPProperties().UnicastAddresses.Any(ip=>ip.Address.Equals(local)));
    // If the route already leads through the tunnel adapter, binding the outbound to it would loop
    // traffic back into the tunnel.
    if(network.Name=="VPNBox")throw new ApplicationException("Адаптер VPNBox уже занят.");
    current["bind_interface"]=network.Name;
   }
   // The resolved IP replaces the host name, and the /32 or /128 exclusion keeps traffic to the
   // server itself out of the tunnel.
   current["server"]=server.ToString();
   var route=server+(server.AddressFamily==AddressFamily.InterNetwork?"/32":"/128");
   inbounds.Add(new{type="tun",interface_name="VPNBox",address=new[]{"172.29.221.1/30","fd49:86b2:36ac::1/126"},auto_route=true,strict_route=true,stack="mixed",mtu=1400,route_exclude_address=new[]{route}});
  }
  // A and AAAA queries get fake addresses from the mapped ranges; other queries use DNS over HTTPS
  // through the outbound tagged "vpn", which is also the final route, so the supplied outbound
  // must carry that tag.
  var config=new{log=new{disabled=true},inbounds=inbounds,outbounds=new[]{current},
    dns=new{servers=new object[]{
      new{type="local",tag="bootstrap"},
      new{type="fakeip",tag="mapped",inet4_range="198.18.0.0/15",inet6_range="fc00::/18"},
      new{type="https",tag="private",server="1.1.1.1",tls=new{enabled=true,server_name="cloudflare-dns.com"},detour="vpn"}},
      rules=new[]{new{query_type=new[]{"A","AAAA"},server="mapped"}},final="private"},
    route=new{auto_detect_interface=true,default_domain_resolver="bootstrap",final="vpn",rules=new object[]{
      new{port=53,action="hijack-dns"},new{action="sniff"},new{protocol="dns",action="hijack-dns"}}}};
  job=CreateJobObject(IntPtr.Zero,null);
  // JOBOBJECT_BASIC_LIMIT_INFORMATION: KILL_ON_JOB_CLOSE = 0x2000.
  var limit=new byte[144];BitConverter.GetBytes(0x2000).CopyTo(limit,16);
  var limitBuffer=Marshal.AllocHGlobal(limit.Length);
  try{Marshal.Copy(limit,0,limitBuffer,limit.Length);
   if(job==IntPtr.Zero||!SetInformationJobObject(job,9,limitBuffer,(uint)limit.Length))throw new IOException();
  }finally{Marshal.FreeHGlobal(limitBuffer);}
  process=Process.Start(new ProcessStartInfo(exe,"run -c stdin"){UseShellExecute=false,RedirectStandardInput=true,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(exe)});
  // The process is assigned right after start; if that fails it is killed so no engine runs
  // outside the job.
  if(!AssignProcessToJobObject(job,process.Handle)){process.Kill();throw new IOException();}
  // Closing stdin ends the config that "-c stdin" reads.
  process.StandardInput.Write(Service.Json.Serialize(config));process.StandardInput.Close();
 }
 internal async Task<bool> Probe(){
  var path=systemMode?"adapter":"proxy";
  if(await Check(path))return true;
  // Retries once with the secondary URL, but only while the engine is still running.
  return Alive&&await Check(path,true);
 }
 internal async Task<bool> Check(string path,bool secondary=false){
  var curl=Path.Combine(Environment.SystemDirectory,"curl.exe");
  // "-q" skips any curl config file, and "--config -" reads the options written below from stdin.
  // The output is "code|local ip".
  var startup=new ProcessStartInfo(curl,"-q --silent --max-time 9 --output NUL --write-out %{http_code}|%{local_ip} --config -"){
   UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true};
  // Removed so no inherited exclusion bypasses the explicit proxy setting.
  startup.EnvironmentVariables.Remove("NO_PROXY");
  try{using(var process=Process.Start(startup)){
   if(path!="proxy"){process.StandardInput.WriteLine("noproxy = \"*\"");}
   else{
    process.StandardInput.WriteLine("proxy = http://127.0.0.1:"+port);
    process.StandardInput.WriteLine("proxy-user = check:"+password);
   }
   var ip=path=="ip";
    process.StandardInput.WriteLine(ip?"url = https://1.1.1.1/cdn-cgi/trace":
      (secondary?"url = https://cp.cloudflare.com/generate_204":"url = https://www.gstatic.com/generate_204"));
   process.StandardInput.Close();
   var output=await process.StandardOutput.ReadToEndAsync();process.WaitForExit();var response=output.Split('|');
   bool mapped=response.Length==2&&(response[1]=="172.29.221.1"||response[1]=="fd49:86b2:36ac::1");
   Console.WriteLine(path+" "+process.ExitCode+" HTTP "+response[0]+" tun="+mapped);
   // The "ip" path expects 200 from the trace page and the others expect 204. An adapter check
   // also fails if the request bypassed the tunnel.
   bool valid=process.ExitCode==0&&response[0]==(ip?"200":"204")&&Alive&&(path!="adapter"||mapped);
   if(valid){LastFailure=null;return true;}
   // These are curl exit codes: 6 means the host could not be resolved, 28 a timeout, and 35 or 60
   // a TLS handshake or certificate failure.
   LastFailure=process.ExitCode==6?"Не удалось определить адрес сайта.":
    process.ExitCode==28?"Истекло время ожидания ответа.":
    process.ExitCode==35||process.ExitCode==60?"Не удалось проверить защищённое соединение.":
    process.ExitCode==0?(path=="adapter"&&!mapped?"Запрос прошёл мимо адаптера VPNBox.":"Сайт проверки вернул неожиданный ответ."):"Сайт проверки недоступен.";
   return false;
  }}catch{LastFailure="Не удалось запустить проверку Windows.";return false;}
 }
 public void Dispose(){
  // Closing the job handle kills the engine because of KILL_ON_JOB_CLOSE; the wait then gives it
  // up to three seconds to exit.
  if(job!=IntPtr.Zero){CloseHandle(job);job=IntPtr.Zero;}
  if(process!=null){process.WaitForExit(3000);process.Dispose();process=null;}
 }
}
