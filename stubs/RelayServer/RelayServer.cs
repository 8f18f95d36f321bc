// Stand-in for the relay server, which these machines don't have: written from what src/NativeRelayClient.cs sends and
// expects, it relays customers on 127.0.0.1:<public port> through the client's data sockets for real. Sign-in is not rebuilt.
using System.Buffers.Text; using System.Collections.Concurrent; using System.Net; using System.Net.Sockets; using System.Net.WebSockets; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace UsbShare;
public sealed class RelayServer(string prefix, string token, int publicPort)
{
 private WebSocket? _control;private readonly SemaphoreSlim _controlSend=new(1);private readonly ConcurrentDictionary<string,TaskCompletionSource<WebSocket>> _waiting=new();
 public static Task Main(string[] args)=>new RelayServer(args[0],args[1],int.Parse(args[2])).RunAsync(CancellationToken.None);
 public async Task RunAsync(CancellationToken cancellation)
 {
  using var http=new HttpListener();http.Prefixes.Add(prefix);http.Start();var customers=new TcpListener(IPAddress.Loopback,publicPort);customers.Start();
  using var stop=cancellation.Register(()=>{http.Stop();customers.Stop();});
  Console.WriteLine($"Relay listening on {prefix}, customers on 127.0.0.1:{publicPort}");
  _=Accept();
  try{while(true)_=Serve(await http.GetContextAsync().ConfigureAwait(false));}catch when(cancellation.IsCancellationRequested){}
  async Task Accept(){while(true)_=Customer(await customers.AcceptTcpClientAsync(cancellation).ConfigureAwait(false));}
 }
 private async Task Serve(HttpListenerContext context)
 {
  try
  {
   bool signedIn=context.Request.Headers["Authorization"]=="Bearer "+token;
   if(context.Request.Url!.AbsolutePath.EndsWith("/control"))
   {
    var ws=(await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
    if(!signedIn){await ws.CloseOutputAsync((WebSocketCloseStatus)4401,"Session revoked",default).ConfigureAwait(false);return;}
    _control=ws;await Send(ws,$"{{\"type\":\"ready\",\"version\":1,\"port\":{publicPort}}}").ConfigureAwait(false);
    var buffer=new byte[1024];
    while(true){var message=await ws.ReceiveAsync(buffer,default).ConfigureAwait(false);if(message.MessageType==WebSocketMessageType.Close)return;if(JsonDocument.Parse(buffer.AsMemory(0,message.Count)).RootElement.GetProperty("type").GetString()=="ping")await Send(ws,"{\"type\":\"pong\"}").ConfigureAwait(false);}
   }
   // A data socket is taken only with the session and the id of a customer still waiting for it.
   if(!signedIn||!_waiting.TryRemove(context.Request.Headers["X-USB-Connection"]??"",out var customer)){context.Response.StatusCode=403;context.Response.Close();return;}
   customer.TrySetResult((await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket);
  }
  catch{}
 }
 private async Task Send(WebSocket ws,string text){await _controlSend.WaitAsync().ConfigureAwait(false);try{await ws.SendAsync(Encoding.UTF8.GetBytes(text),WebSocketMessageType.Text,true,default).ConfigureAwait(false);}finally{_controlSend.Release();}}
 private async Task Customer(TcpClient customer)
 {
  using(customer)
  {
   var id=Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));var waiter=new TaskCompletionSource<WebSocket>(TaskCreationOptions.RunContinuationsAsynchronously);_waiting[id]=waiter;
   WebSocket data;
   // With no live control socket, or no data socket within 10 s, the customer is closed.
   try{await Send(_control??throw new IOException("No tunnel."),$"{{\"type\":\"open\",\"id\":\"{id}\"}}").ConfigureAwait(false);data=await waiter.Task.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);}
   catch{_waiting.TryRemove(id,out _);return;}
   var network=customer.GetStream();
   using(data)await Task.WhenAll(ToClient(),ToCustomer()).ConfigureAwait(false);
   async Task ToClient(){try{var buffer=new byte[32768];int read;while((read=await network.ReadAsync(buffer).ConfigureAwait(false))>0)await data.SendAsync(buffer.AsMemory(0,read),WebSocketMessageType.Binary,true,default).ConfigureAwait(false);await data.SendAsync("eof"u8.ToArray(),WebSocketMessageType.Text,true,default).ConfigureAwait(false);}catch{Drop();}}
   // Reads up to the client's "eof" before anything is closed, so its last bytes reach the customer.
   async Task ToCustomer(){try{var buffer=new byte[32768];while(true){var message=await data.ReceiveAsync(buffer.AsMemory(),default).ConfigureAwait(false);if(message.MessageType==WebSocketMessageType.Text){customer.Client.Shutdown(SocketShutdown.Send);return;}if(message.MessageType==WebSocketMessageType.Close)throw new IOException();await network.WriteAsync(buffer.AsMemory(0,message.Count)).ConfigureAwait(false);}}catch{Drop();}}
   void Drop(){data.Abort();customer.Close();}
  }
 }
}
