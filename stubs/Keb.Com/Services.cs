// Replacement for the drive maker's Keb.Com library, written from ParaWriter's calls: real serial and TCP
// channels, one text line a request ("R|W node form index sub [value]") and one a reply ("result value").
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Keb.Com
{
	public interface IServicesCallback
	{
		void ServiceResponse(ReqEntry rsp, string text, params int[] data);
	}

	public class ReqEntry
	{
		public int result;
	}

	public class Services
	{
		const int ResultReplyTimeout = -10;

		class Channel
		{
			public IDisposable Owner;
			public StreamReader Reader;
			public StreamWriter Writer;
			public int Timeout;
			public IServicesCallback Callback;
			public Task<string> Pending;	// a read still waiting for its line
		}

		List<Channel> channels = new List<Channel>();

		// serial port COM<n>; negative when it cannot be opened
		public int OpenChannel(int comPort, int baud, int timeout, IServicesCallback callback)
		{
			try
			{
				SerialPort port = new SerialPort("COM" + comPort, baud);
				port.Open();
				return Add(port, port.BaseStream, timeout, callback);
			}
			catch (Exception)
			{
				return -1;
			}
		}

		// TCP connection; negative when it cannot be opened
		public int OpenChannel(string address, ushort port, int timeout, IServicesCallback callback)
		{
			try
			{
				TcpClient client = new TcpClient(address, port);
				return Add(client, client.GetStream(), timeout, callback);
			}
			catch (Exception)
			{
				return -1;
			}
		}

		int Add(IDisposable owner, Stream stream, int timeout, IServicesCallback callback)
		{
			channels.Add(new Channel
			{
				Owner = owner,
				Reader = new StreamReader(stream),
				Writer = new StreamWriter(stream) { AutoFlush = true },
				Timeout = timeout,
				Callback = callback
			});
			return channels.Count - 1;
		}

		public void CloseChannel(int channel)
		{
			channels[channel].Owner.Dispose();
		}

		// Modbus, with subindex
		public void ValueReadRequest(int channel, int node, int index, byte subIndex, int job)
		{
			Send(channel, "R " + node + " M " + index + " " + subIndex);
		}

		public void ValueWriteRequest(int channel, int node, int index, int value, byte subIndex, int job)
		{
			Send(channel, "W " + node + " M " + index + " " + subIndex + " " + value);
		}

		// SDO, with its flag
		public void ValueReadRequest(int channel, int node, int index, bool flag, int job)
		{
			Send(channel, "R " + node + " S " + index + " " + flag);
		}

		public void ValueWriteRequest(int channel, int node, int index, int value, bool flag, int job)
		{
			Send(channel, "W " + node + " S " + index + " " + flag + " " + value);
		}

		// PNU, with subindex
		public void CANopenValueReadRequest(int channel, int node, int index, byte subIndex, int job)
		{
			Send(channel, "R " + node + " C " + index + " " + subIndex);
		}

		public void CANopenValueWriteRequest(int channel, int node, int index, int value, byte subIndex, int job)
		{
			Send(channel, "W " + node + " C " + index + " " + subIndex + " " + value);
		}

		// the reply reaches the callback on another thread, never inside the call
		void Send(int channel, string request)
		{
			Channel c = channels[channel];
			try
			{
				c.Writer.WriteLine(request);
			}
			catch (IOException)
			{
				// no reply will come: the reply times out
			}
			Task.Run(() => Reply(c));
		}

		void Reply(Channel c)
		{
			string line = null;
			try
			{
				c.Pending = c.Pending ?? c.Reader.ReadLineAsync();
				if (c.Pending.Wait(c.Timeout))
				{
					line = c.Pending.Result;
					c.Pending = null;
				}
			}
			catch (Exception)
			{
				c.Pending = null;
			}
			ReqEntry rsp = new ReqEntry { result = ResultReplyTimeout };
			if (line == null)
			{
				c.Callback.ServiceResponse(rsp, "");
				return;
			}
			string[] f = line.Split(' ');
			rsp.result = int.Parse(f[0]);
			c.Callback.ServiceResponse(rsp, line, int.Parse(f[1]));
		}
	}
}
