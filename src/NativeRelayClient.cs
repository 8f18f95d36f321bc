using System.Collections.Concurrent; using System.Net.Sockets; using System.Net.WebSockets; using System.Text; using System.Text.Json;
namespace UsbShare;
internal sealed class NativeRelayClient(Uri endpoint, string session, int localPort, int assignedPort)
{
 private Uri _endpoint=endpoint;private string _session=session;private int _localPort=localPort,_assignedPort=assignedPort;const int FrameSize=32768;
 internal event Action<bool,string>? Status;internal event Action<string>? Log;
 /// <summary>
 /// Every socket sends the session as a bearer token; only forwarding sockets add their ticket
 /// header.
 /// </summary>
 private ClientWebSocket Socket(string? ticket=null){var client=new ClientWebSocket();client.Options.Proxy=null;client.Options.KeepAliveInterval=TimeSpan.FromSeconds(10);client.Options.SetRequestHeader("Authorization","Bearer "+_session);if(ticket is not null)client.Options.SetRequestHeader("X-USB-Connection",ticket);return client;}
 internal async Task RunAsync(CancellationToken cancellation)
 {
  while(!cancellation.IsCancellationRequested)
  {
   try
   {
    using var run=CancellationTokenSource.CreateLinkedTokenSource(cancellation);using var control=Socket();
    // The 12-second limit covers only the handshake; later receives use run.Token alone.
    using(var connect=CancellationTokenSource.CreateLinkedTokenSource(run.Token)){connect.CancelAfter(TimeSpan.FromSeconds(12));await control.ConnectAsync(new Uri(_endpoint,"control"),connect.Token).ConfigureAwait(false);}
using var ready=await ReceiveJson(control,run.Token).ConfigureAwait(false);if(ready.RootElement.GetProperty("type").GetString()=="error")throw new IOException(ready.RootElement.GetProperty("message").GetString());if(ready.RootElement.GetProperty("type").GetString()!="ready"||ready.RootElement.GetProperty("version").GetInt32()!=1||ready.RootElement.GetProperty("port").GetInt32()!=_assignedPort)throw new IOException("The server returned an unexpected tunnel assignment.");
    Status?.Invoke(true,"Share the address below with your customer");Log?.Invoke("Authenticated tunnel ready. Public port: "+_assignedPort);
    var streams=new ConcurrentDictionary<string,Task>();
    var tasks=new[]{ControlReader(),Heartbeat()};
    // Neither loop returns normally, so whichever faults first ends the session; awaiting the
    // finished task rethrows its exception.
    try{await(await Task.WhenAny(tasks).ConfigureAwait(false)).ConfigureAwait(false);}
    finally
    {
     // Cancelling before aborting and then awaiting every task, streams included, keeps any of
     // them from outliving the disposed socket; their own errors are discarded because the
     // original one is already propagating.
     run.Cancel();
     control.Abort();
     try{await Task.WhenAll(tasks.Concat(streams.Values)).ConfigureAwait(false);}catch{}
    }
    async Task ControlReader()
    {
     while(!run.IsCancellationRequested)
     {
      using var message=await ReceiveJson(control,run.Token).ConfigureAwait(false);
      string type=message.RootElement.GetProperty("type").GetString()!;
      if(type=="pong")continue;
      if(type!="open")throw new IOException("Unexpected tunnel message.");
      string ticket=message.RootElement.GetProperty("id").GetString()!;
      // Any violation, such as a 33rd concurrent stream or a repeated id, ends the whole session,
      // not just that request.
      if(ticket.Length!=43||streams.Count>=32||streams.ContainsKey(ticket))throw new IOException("The server exceeded the connection limit.");
      var stream=ForwardAsync(ticket,run.Token);streams[ticket]=stream;
      _=stream.ContinueWith(done=>streams.TryRemove(ticket,out _),TaskScheduler.Default);
     }
    }
    // Pings every 10 seconds; because ReceiveJson times out after 25 seconds, a server that stops
    // answering ends the session and triggers a retry.
    async Task Heartbeat(){while(!run.IsCancellationRequested){await Task.Delay(TimeSpan.FromSeconds(10),run.Token).ConfigureAwait(false);await control.SendAsync("{\"type\":\"ping\"}"u8.ToArray(),WebSocketMessageType.Text,true,run.Token).ConfigureAwait(false);}}
   }
   catch(OperationCanceledException) when(cancellation.IsCancellationRequested){break;}
   catch(UnauthorizedAccessException)
   {
    Status?.Invoke(false,"Your session is no longer active. Stop the tunnel and sign in again.");
    throw;
   }
   catch(Exception exception) when(exception is IOException or WebSocketException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
   {
    if (cancellation.IsCancellationRequested)break;
    var message=exception is IOException?exception.Message:"Connection lost. Retrying automatically…";
    Status?.Invoke(false,message);
    Log?.Invoke(message);
    // Cancellation during this wait escapes RunAsync as OperationCanceledException, since it is
    // outside the try.
    await Task.Delay(TimeSpan.FromSeconds(5),cancellation).ConfigureAwait(false);
   }
  }
 }
 private async Task ForwardAsync(string ticket,CancellationToken cancellation)
 {
  using var link=CancellationTokenSource.CreateLinkedTokenSource(cancellation);using var local=new TcpClient{NoDelay=true};using var ws=Socket(ticket);
  try
  {
   // The local port is connected first; both connects share one 10-second budget.
   using(var connect=CancellationTokenSource.CreateLinkedTokenSource(link.Token)){connect.CancelAfter(TimeSpan.FromSeconds(10));await local.ConnectAsync("127.0.0.1",_localPort,connect.Token).ConfigureAwait(false);await ws.ConnectAsync(new Uri(_endpoint,"data"),connect.Token).ConfigureAwait(false);}
   var network=local.GetStream();
   var tasks=new[]{LocalToWebSocket(),WebSocketToLocal()};
   // After one direction finishes, the other is still awaited, so a half-closed stream keeps
   // flowing the other way.
   try{await(await Task.WhenAny(tasks).ConfigureAwait(false)).ConfigureAwait(false);await Task.WhenAll(tasks).ConfigureAwait(false);}
   finally
   {
    link.Cancel();ws.Abort();try{await Task.WhenAll(tasks).ConfigureAwait(false);}catch{}
   }
   // A zero-byte read means the local peer stopped sending; a text "eof" marks that without
   // closing the WebSocket, and each read of up to 32768 bytes becomes one binary message.
   async Task LocalToWebSocket(){var buffer=new byte[FrameSize];while(true){int read=await network.ReadAsync(buffer.AsMemory(),link.Token).ConfigureAwait(false);if(read==0){await ws.SendAsync("eof"u8.ToArray(),WebSocketMessageType.Text,true,link.Token).ConfigureAwait(false);return;}await ws.SendAsync(buffer.AsMemory(0,read),WebSocketMessageType.Binary,true,link.Token).ConfigureAwait(false);}}
   // A message that ends exactly at 32768 bytes is accepted; one still unfinished at that size
   // throws. A text "eof" half-closes the local socket, and empty binary messages are rejected.
   async Task WebSocketToLocal(){var buffer=new byte[FrameSize];while(true){int size=0;ValueWebSocketReceiveResult frame;do{if(size==buffer.Length)throw new IOException("A data frame exceeded the protocol limit.");frame=await ws.ReceiveAsync(buffer.AsMemory(size),link.Token).ConfigureAwait(false);size+=frame.Count;if(frame.MessageType==WebSocketMessageType.Close)throw new IOException("Customer connection closed.");}while(!frame.EndOfMessage);if(frame.MessageType==WebSocketMessageType.Text){if(Encoding.UTF8.GetString(buffer,0,size)!="eof")throw new IOException("Unexpected data message.");local.Client.Shutdown(SocketShutdown.Send);return;}if(frame.MessageType!=WebSocketMessageType.Binary||size==0)throw new IOException("Invalid data frame.");await network.WriteAsync(buffer.AsMemory(0,size),link.Token).ConfigureAwait(false);}}
  }
  catch(OperationCanceledException) when(cancellation.IsCancellationRequested){}
  catch(Exception exception) when(exception is IOException or SocketException or WebSocketException or OperationCanceledException){if(!cancellation.IsCancellationRequested)Log?.Invoke("Customer stream ended or Technician was unavailable.");}
 }
 private static async Task<JsonDocument> ReceiveJson(ClientWebSocket ws,CancellationToken cancellation)
 {
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);timeout.CancelAfter(TimeSpan.FromSeconds(25));
  var buffer=new byte[1024];int size=0;ValueWebSocketReceiveResult result;
  do
  {
   if(size==buffer.Length)throw new IOException("Control message exceeded the protocol limit.");
   result=await ws.ReceiveAsync(buffer.AsMemory(size),timeout.Token).ConfigureAwait(false);size+=result.Count;
   // Close status 4401 becomes UnauthorizedAccessException, which RunAsync rethrows instead of
   // retrying.
   if(result.MessageType==WebSocketMessageType.Close)throw (int?)ws.CloseStatus==4401 ?new UnauthorizedAccessException():new IOException("The server closed the tunnel. Retrying automatically…");
   if(result.MessageType!=WebSocketMessageType.Text)throw new IOException("Invalid control message.");
  }while(!result.EndOfMessage);
  return JsonDocument.Parse(buffer.AsMemory(0,size));
 }
}
