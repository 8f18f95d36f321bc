/*
 * Parses the relay endpoint, session token, local port and assigned public port, then runs the
 * relay client until Ctrl+C and prints its status and log lines. It exits with 2 on bad arguments,
 * 1 on UnauthorizedAccessException, otherwise 0.
 */
using UsbShare;
if(args.Length!=4||!Uri.TryCreate(args[0],UriKind.Absolute,out var endpoint)||!int.TryParse(args[2],out int localPort)||!int.TryParse(args[3],out int assignedPort)){Console.Error.WriteLine("Usage: UsbShare <relay endpoint> <session token> <local port> <assigned public port>");return 2;}
var client=new NativeRelayClient(endpoint,args[1],localPort,assignedPort);
client.Status+=(up,message)=>{Console.WriteLine(message);if(up)Console.WriteLine($"{endpoint.Host}:{assignedPort}");};client.Log+=Console.WriteLine;
// Setting e.Cancel keeps the process alive, so RunAsync can stop through the token instead.
using var cancellation=new CancellationTokenSource();Console.CancelKeyPress+=(_,e)=>{e.Cancel=true;cancellation.Cancel();};
// Cancelling while RunAsync waits to retry throws OperationCanceledException; that is a normal stop too.
try{await client.RunAsync(cancellation.Token).ConfigureAwait(false);}catch(OperationCanceledException) when(cancellation.IsCancellationRequested){}catch(UnauthorizedAccessException){return 1;}
return 0;
