// Stand-in for the drive, a device that is not rebuilt: it keeps each value written and answers reads
// from them. "Drive 5000" serves TCP on 127.0.0.1:5000, a connection at a time; "Drive PATH" serves
// that serial device. Request "R|W node form index sub [value]", reply "result value".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

const int NotWritten = 8;	// drive error for an address never written
Dictionary<string, int> values = new Dictionary<string, int>();

if (int.TryParse(args[0], out int port))
{
	TcpListener listener = new TcpListener(IPAddress.Loopback, port);
	listener.Start();
	Console.WriteLine("listening on 127.0.0.1:" + port);
	while (true)
	{
		using (TcpClient client = listener.AcceptTcpClient())
			Serve(client.GetStream());
	}
}
else
{
	SerialPort serial = new SerialPort(args[0]);
	serial.Open();
	Console.WriteLine("serving " + args[0]);
	Serve(serial.BaseStream);
}

void Serve(Stream stream)
{
	StreamReader reader = new StreamReader(stream);
	StreamWriter writer = new StreamWriter(stream) { AutoFlush = true };
	string line;
	while ((line = reader.ReadLine()) != null)
	{
		string[] f = line.Split(' ');
		string key = string.Join(" ", f, 1, 4);
		if (f[0] == "W")
			values[key] = int.Parse(f[5]);
		if (values.TryGetValue(key, out int value))
			writer.WriteLine("0 " + value);
		else
			writer.WriteLine(NotWritten + " 0");
	}
}
