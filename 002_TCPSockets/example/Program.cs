// Usage: dotnet run --project 002_TCPSockets/example -- <host> <port>, against an echo peer
using System;
using System.Text;
using TCPSockets;

// The client connects as soon as it is built; with an empty host it would wait for the first Send.
SocketClient client = new SocketClient(args[0], int.Parse(args[1]));
client.OnReturnMessage += message => Console.WriteLine(message);
client.OnError += error => Console.WriteLine("OnError: " + error);
client.OnDataRecieved += bytes => Console.WriteLine("OnDataRecieved: " + Encoding.ASCII.GetString(bytes ?? new byte[0]));
client.OnProgressEvent += (fileName, total) => Console.WriteLine(fileName + ": " + total + " bytes");
Console.WriteLine("Connected: " + client.Connected());

// A synchronous Send returns the peer's reply to this message alone, so each line prints its own
// echo.
Console.WriteLine("Reply: " + Encoding.ASCII.GetString(client.Send(Encoding.ASCII.GetBytes("hello"), false)));
Console.WriteLine("Reply: " + Encoding.ASCII.GetString(client.Send(Encoding.ASCII.GetBytes("world"), false)));

// The asynchronous Send returns nothing. ReadRespond then gathers all 20000 echoed bytes and
// raises OnProgressEvent under the name given.
client.Send(new byte[20000], true);
Console.WriteLine("ReadRespond: " + client.ReadRespond("payload.bin").Length + " bytes");

client.Reconnect();
Console.WriteLine("Reply after Reconnect: " + Encoding.ASCII.GetString(client.Send(Encoding.ASCII.GetBytes("again"), false)));

// Receive starts a loop that hands each later echo to OnDataRecieved, so the next asynchronous
// reply is printed by that handler.
client.Receive();
client.Send(Encoding.ASCII.GetBytes("asynchronous hello"), true);
client.receiveDone.WaitOne(5000);
client.Dispose();
