/*
 * Tests the client end to end by recording its Status and Log events as prefixed strings in one
 * queue and asserting on that exact sequence. Echo plays the local service on _localPort and
 * Customer plays a remote user on _publicPort. _stop ends the relay, the client run and the echo
 * listener, either after 60 s or on Dispose.
 */
using System.Collections.Concurrent; using System.Diagnostics; using System.Net; using System.Net.Sockets; using System.Security.Cryptography; using Xunit;
namespace UsbShare;
// Each test runs the real client, created as src/Program.cs creates it, against the relay stand-in on free loopback ports.
public sealed class TunnelTests : IDisposable
{
 /// <summary>
 /// Tests append the public port to this line to get the log entry that marks a ready tunnel.
 /// </summary>
 const string Ready="Log Authenticated tunnel ready. Public port: ";
 readonly CancellationTokenSource _stop=new(TimeSpan.FromSeconds(60));readonly ConcurrentQueue<string> _events=new();readonly int _localPort=FreePort(),_publicPort=FreePort();
 public void Dispose()=>_stop.Cancel();
 Task Start(string session="demo-session",int? assignedPort=null)
 {
  // The relay accepts only "demo-session", so passing any other session to Start exercises a
  // rejected sign-in. The relay's ready message always names _publicPort, so an assignedPort other
  // than _publicPort gives a mismatched assignment.
  int relayPort=FreePort();_=new RelayServer($"http://127.0.0.1:{relayPort}/","demo-session",_publicPort).RunAsync(_stop.Token);
  var client=new NativeRelayClient(new Uri($"ws://127.0.0.1:{relayPort}/"),session,_localPort,assignedPort??_publicPort);
  client.Status+=(up,message)=>_events.Enqueue($"Status {up} {message}");client.Log+=message=>_events.Enqueue("Log "+message);
  return client.RunAsync(_stop.Token);
 }
 /// <summary>
 /// Asserts that the ready status and the ready log are the only events, in that order, so any
 /// earlier event fails the test. It returns the run without awaiting it.
 /// </summary>
 async Task<Task> StartReady(){var run=Start();await Until(()=>_events.Contains(Ready+_publicPort));Assert.Equal(["Status True Share the address below with your customer",Ready+_publicPort],_events);return run;}
 /// <summary>
 /// Port 0 makes the OS pick a free port, which is released at once for later use.
 /// </summary>
 static int FreePort(){var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();int port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();return port;}
 /// <summary>
 /// Polls every 50 ms and fails the test once 15 s pass without the condition holding.
 /// </summary>
 static async Task Until(Func<bool> condition){for(var watch=Stopwatch.StartNew();!condition();await Task.Delay(50))Assert.True(watch.Elapsed<TimeSpan.FromSeconds(15),"Timed out.");}
 /// <summary>
 /// Each connection's bytes are copied back until the customer half-closes, and then the echo
 /// half-closes too. Cancelling _stop stops the listener, which ends the accept loop.
 /// </summary>
 async Task Echo(){var listener=new TcpListener(IPAddress.Loopback,_localPort);listener.Start();using var stop=_stop.Token.Register(listener.Stop);while(true){var client=await listener.AcceptTcpClientAsync();_=Task.Run(async()=>{using(client){await client.GetStream().CopyToAsync(client.GetStream());client.Client.Shutdown(SocketShutdown.Send);}});}}
 // A customer sends its bytes, half-closes, and reads until end of stream.
 async Task<byte[]> Customer(byte[] data){using var customer=new TcpClient();await customer.ConnectAsync(IPAddress.Loopback,_publicPort);var stream=customer.GetStream();var send=Task.Run(async()=>{await stream.WriteAsync(data);customer.Client.Shutdown(SocketShutdown.Send);});var received=new MemoryStream();await stream.CopyToAsync(received,_stop.Token);await send;return received.ToArray();}
 [Fact] public async Task OpensTheTunnelAndForwardsCustomersAtOnce()
 {
  _=Echo();await StartReady();
  // At 200,000 bytes the large payload spans several of the relay's 32768-byte reads, while the
  // small one fits in a single read.
  byte[] large=RandomNumberGenerator.GetBytes(200_000),small=RandomNumberGenerator.GetBytes(10);
  // Both customers run at once, so each needs its own data socket for its bytes to come back
  // unmixed.
  var received=await Task.WhenAll(Customer(large),Customer(small));
  Assert.Equal(large,received[0]);Assert.Equal(small,received[1]);
 }
 [Fact] public async Task RevokedSessionStopsWithoutRetry()
 {
  // The run itself must throw, and the single event asserted next shows that no retry followed.
  await Assert.ThrowsAsync<UnauthorizedAccessException>(()=>Start("revoked-session"));
  Assert.Equal(["Status False Your session is no longer active. Stop the tunnel and sign in again."],_events);
 }
 [Fact] public async Task UnexpectedAssignmentRetriesAfterFiveSecondsUntilCancelled()
 {
  const string Down="Status False The server returned an unexpected tunnel assignment.";
  var watch=Stopwatch.StartNew();var run=Start(assignedPort:FreePort());
  // The first failure comes soon after start, so a second one 5 to 10 s in means one retry after
  // about five seconds.
  await Until(()=>_events.Count(e=>e==Down)==2);Assert.InRange(watch.Elapsed.TotalSeconds,5,10);
  _stop.Cancel();await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>run);
 }
 [Fact] public async Task MissingLocalServiceEndsOnlyThatCustomer()
 {
  await StartReady();
  // No echo is listening yet, so this customer cannot reach the local service.
  using var first=new TcpClient();await first.ConnectAsync(IPAddress.Loopback,_publicPort);
  await Until(()=>_events.Contains("Log Customer stream ended or Technician was unavailable."));
  _=Echo();Assert.Equal("later"u8.ToArray(),await Customer("later"u8.ToArray()));
  // Three events are the two ready events plus the one for the dropped customer, so the tunnel
  // itself stayed up.
  Assert.Equal(3,_events.Count);
 }
 [Fact] public async Task CancellingAReadyTunnelEndsTheRun()
 {
  var run=await StartReady();
  // Unlike cancelling during a retry wait, cancelling a ready tunnel must let the run end without
  // an exception.
  _stop.Cancel();await run;
  Assert.Equal(2,_events.Count);
 }
 [Fact] public async Task IdleTunnelStaysUpPastTheReceiveLimit()
 {
  // Thirty idle seconds with no new events show the tunnel is neither dropped nor reopened while
  // no customer uses it.
  await StartReady();await Task.Delay(TimeSpan.FromSeconds(30));
  Assert.Equal(2,_events.Count);
 }
}
