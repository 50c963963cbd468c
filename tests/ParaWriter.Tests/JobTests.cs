// Runs the built ParaWriter as a process, as its users do, against the stand-in drive from stubs/Drive.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ParaWriter.Tests
{
	public class DriveFixture : IDisposable
	{
		public string Port = FreePort();
		Process drive;

		public DriveFixture()
		{
			drive = Start("Drive.dll", Port);
			// The drive prints this line only after its listener has started, so waiting here
			// keeps ParaWriter from connecting too early.
			drive.StandardOutput.ReadLine();	// listening
		}

		public void Dispose()
		{
			drive.Kill();
		}

		public static string FreePort()
		{
			// Port 0 lets the system pick an unused port, which is read back and released so the
			// drive can bind it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
			listener.Stop();
			return port;
		}

		public static Process Start(string dll, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
			foreach (string arg in args)
				info.ArgumentList.Add(arg);
			return Process.Start(info);
		}
	}

	public class JobTests : IClassFixture<DriveFixture>
	{
		const string Host = "127.0.0.1";
		string port;

		public JobTests(DriveFixture drive)
		{
			port = drive.Port;
		}

		// exit code as a shell sees it, and what was printed
		static (int code, string output) Run(params string[] args)
		{
			Process p = DriveFixture.Start("ParaWriter.dll", args);
			// A process still running after 20 seconds is killed, and the assertion below then
			// fails the test.
			bool exited = p.WaitForExit(20000);
			if (!exited)
				p.Kill();
			Assert.True(exited);
			// Only the low byte is kept, as a shell reports it; for example -17 & 0xFF gives 239.
			return (p.ExitCode & 0xFF, p.StandardOutput.ReadToEnd());
		}

		// count write jobs of one service
		string[] Writes(int count, string service)
		{
			string[] args = { Host, port, "1" };
			for (int i = 0; i < count; i++)
				args = [.. args, "0x100", service, "5"];
			return args;
		}

		static int Attempts(string output)
		{
			// Splitting yields one more piece than there are matches, so one attempt gives two
			// pieces.
			return output.Split("Starting job #0").Length - 1;
		}

		[Theory]
		[InlineData("i", "a", "0x2a")]
		[InlineData("a", "i", "2ah")]
		[InlineData("m2", "m3", "42")]
		[InlineData("p3", "m3", "0x2A")]
		public void WritesThenReadsBack(string service, string other, string value)
		{
			// eight writes and no read
			Assert.Equal(0, Run(Writes(8, service)).code);

			(int code, string output) = Run(Host, port, "1", "0x200", service, value, "0x200", other, "99", "0x200", service, "read");
			// The other service's write of 99 lands under a different key in the drive, so the
			// read still returns 42 as the exit code.
			Assert.Equal(42, code);
			Assert.Contains("Opening : 127.0.0.1 - " + port + "\nopen successful\nStarting job #0\nStarting job #1\nStarting job #2\n", output);
		}

		[Fact]
		public void ReadOfResultCodeValueGivesMinus18AndStops()
		{
			(int code, string output) = Run(Host, port, "1", "0x300", "i", "-17", "0x300", "i", "read", "0x301", "i", "1");
			Assert.Equal(-18 & 0xFF, code);
			Assert.DoesNotContain("Starting job #2", output);
		}

		[Fact]
		public void ImplausibleArgumentsGiveMinus17()
		{
			Assert.Equal(-17 & 0xFF, Run(Host, port, "1", "0x100", "i").code);
			// a mistyped number writes nothing
			(int code, string output) = Run(Host, port, "1", "0x100", "i", "4z");
			Assert.Equal(-17 & 0xFF, code);
			Assert.DoesNotContain("Opening", output);
			// Eight write jobs succeed above, but nine are rejected.
			Assert.Equal(-17 & 0xFF, Run(Writes(9, "i")).code);
		}

		[Theory]
		[InlineData(Host, null)]
		[InlineData("com9", "9600")]
		public void ChannelThatCannotOpenGivesMinus16(string device, string baudOrPort)
		{
			(int code, string output) = Run(device, baudOrPort ?? DriveFixture.FreePort(), "1", "0x100", "i", "read");
			Assert.Equal(-16 & 0xFF, code);
			Assert.Contains("ERROR : Cannot open", output);
		}

		[Fact]
		public void SilentListenerGivesFiveAttemptsThenMinus1()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			(int code, string output) = Run(Host, ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), "1", "0x100", "i", "1");
			listener.Stop();
			Assert.Equal(-1 & 0xFF, code);
			// The listener accepts the connection but never replies, so each attempt times out
			// before ParaWriter gives up.
			Assert.Equal(5, Attempts(output));
		}

		[Fact]
		public void DriveErrorEndsAtOnceWithItsCodeNegated()
		{
			(int code, string output) = Run(Host, port, "1", "0x400", "m1", "read");
			// Address 0x400 was never written, so the drive answers result 8 and ParaWriter stops
			// after one attempt.
			Assert.Equal(-8 & 0xFF, code);
			Assert.Equal(1, Attempts(output));
		}
	}
}
