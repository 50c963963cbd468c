/*
 * Command-line tool that opens a channel to a drive through a COM port or a named device, then
 * runs up to eight parameter read or write jobs one at a time. The process exit code is a result
 * code. Main parses argument triples (parameter index, service letter, value or "read") into
 * parallel arrays. run() sends each job through Services and spins until the ServiceResponse
 * callback clears WaitingForRsp. A failed job is repeated under a shared retry counter, and the
 * first successful read ends the run with its first data value as the exit code.
 */
using System;
using System.Globalization;

using Keb.Com;

namespace ParaWriter
{
	class Program : IServicesCallback
	{
		// result codes
		const int ResultOk = 0;
		const int ResultFinished = 1;
		const int ResultIsOpening = -1;
		const int ResultBusy = -5;
		const int ResultDelay = -6;
		const int ResultReplyTimeout = -10;
		const int ResultCannotOpen = -16;
		const int ResultCountNotPlausible = -17;
		const int ResultNotValidResult = -18;

		// service codes, negative for read
		const int ServiceSdo = 1;
		const int ServicePnu = 14;
		const int ServiceModbus = 100;

		Services myServ;

		int Channel;
		int ReturnCode;
		int RetryCnt;

		// only one request at a time, so this "works" !!!
		volatile bool WaitingForRsp;
		/// <summary>
		/// Written by the callback thread; run() reads it only after WaitingForRsp goes false.
		/// </summary>
		ReqEntry Response;
		string RspText;
		int[] RspData;

		//inputs ---
		string ComDevice;
		int BaudPort;
		int Node;

		int JobCnt;
		bool ArgError;

		// max jobs = 8 !!!
		short[] ParaIdx;
		byte[] SetSubIdx;
		int[] Service;
		int[] ParaValue;

		// -------------------------------------------
		static int Main(string[] args)
		{
			int i, j;
			string s;
			Program prog = new Program();

			// Device, baud/port and node, plus at least one job triple.
			if(args.Length < 6)
				return ResultCountNotPlausible;

            // fill all arg data ..
            prog.ComDevice = args[0];
            prog.BaudPort = prog.parseText(args[1]);
            prog.Node = prog.parseText(args[2]);
			prog.JobCnt = 0;
            prog.ParaIdx = new short[8];
            prog.SetSubIdx = new byte[8];
            prog.Service = new int[8];
            prog.ParaValue = new int[8];
            // i points at the current triple and j counts the arguments left from i. For example,
            // 9 arguments give j=6 and then j=3, which makes two jobs; leftover arguments short of
            // a full triple are ignored.
            for (i = 3, j = args.Length - 3;
				j >= 3;
				i += 3, j -= 3)
            {
				prog.ParaIdx[prog.JobCnt] = (short)prog.parseText(args[i]);

				s = args[i + 1];
				s = s.ToLower();
                // 'i' and 'a' both select SDO, and SetSubIdx holds 1 or 0, which run() passes on
                // as a bool. 'm' and any other letter parse the rest of the text as a sub-index,
                // so "p3" gives PNU with sub-index 3.
                if (s[0] == 'i')
                {
                    // index 
					prog.Service[prog.JobCnt] = ServiceSdo;
					prog.SetSubIdx[prog.JobCnt] = 1;
				}
                else if (s[0] == 'a')
                {
                    // index 
					prog.Service[prog.JobCnt] = ServiceSdo;
					prog.SetSubIdx[prog.JobCnt] = 0;
				}
				else if(s[0] == 'm')
                {
					prog.Service[prog.JobCnt] = ServiceModbus;
					prog.SetSubIdx[prog.JobCnt] = (byte)prog.parseText(s.Substring(1));
				}
                else
                {
					prog.Service[prog.JobCnt] = ServicePnu;
					prog.SetSubIdx[prog.JobCnt] = (byte)prog.parseText(s.Substring(1));
				}

                // we have read and write SDO [+ MODBUS]
                s = args[i + 2];
				s = s.ToLower();
				// A read is marked by negating the service code, so an SDO read is stored as -1.
				if (s.Contains("read"))
	                {
					prog.Service[prog.JobCnt] = prog.Service[prog.JobCnt] * (-1);	// add minus for read!
				}
                else
                {
					prog.ParaValue[prog.JobCnt] = prog.parseText(s);
				}

				prog.JobCnt++;
				// Rejects a ninth triple instead of overrunning the arrays.
				if(prog.JobCnt > 7 && j > 3)
					return ResultCountNotPlausible;
            }

			// a number that does not parse makes the arguments implausible
			if(prog.ArgError)
				return ResultCountNotPlausible;

            return prog.run();
		}

		int run()
		{
			int i;

            myServ = new Services();

            // testing. operation active during 500ms ...
            ReturnCode = ResultReplyTimeout;
            Console.WriteLine("Opening : " + ComDevice + " - " + BaudPort.ToString());
            // The "com" prefix is matched case-insensitively, so "COM3" opens port 3. Other names
            // are passed as text, with BaudPort cast to ushort.
            if (ComDevice.StartsWith("com", true, null))
			{
				Channel = myServ.OpenChannel(int.Parse(ComDevice.Substring(3)), BaudPort, 500, this);
			}
            else
			{
				 Channel = myServ.OpenChannel(ComDevice, (ushort)BaudPort, 500, this);
			}

            if (Channel < 0)
			{
                Console.WriteLine("ERROR : Cannot open");
				return ResultCannotOpen;
			}
            Console.WriteLine("open successful");

			i = 0;
			while(i < JobCnt)
			{
				Console.WriteLine("Starting job #" + i.ToString());
				// set before the request: the reply may come before the call returns
				WaitingForRsp = true;

				if(Service[i] < 0)
				{
                    if (Service[i] == -ServiceModbus)
                    {
                        myServ.ValueReadRequest(Channel, Node, ParaIdx[i], SetSubIdx[i], i);
                    }
                    else if (Service[i] == -ServiceSdo)
                    {
                        if (SetSubIdx[i] == 1)
                        {
                            myServ.ValueReadRequest(Channel, Node, ParaIdx[i], true, i);
                        }
                        else
                        {
                            myServ.ValueReadRequest(Channel, Node, ParaIdx[i], false, i);
                        }
                    }
                    else
                    {
                        myServ.CANopenValueReadRequest(Channel, Node, ParaIdx[i], SetSubIdx[i], i);
                    }
                }
                else
                {
					if (Service[i] == ServiceModbus)
					{
						myServ.ValueWriteRequest(Channel, Node, ParaIdx[i], ParaValue[i], SetSubIdx[i], i);
					}
					else if (Service[i] == ServiceSdo)
					{
						if (SetSubIdx[i] == 1)
						{
							myServ.ValueWriteRequest(Channel, Node, ParaIdx[i], ParaValue[i], true, i);
						}
						else
						{
							myServ.ValueWriteRequest(Channel, Node, ParaIdx[i], ParaValue[i], false, i);
						}
					}
					else
					{
						myServ.CANopenValueWriteRequest(Channel, Node, ParaIdx[i], ParaValue[i], SetSubIdx[i], i);
					}
                }
                // significant results available !
				while(WaitingForRsp)
				{
					System.Threading.Thread.Sleep(10);
                }
                // A reply timeout becomes 1, which the next step turns into -1 (ResultIsOpening),
                // so it is retried without the +5 penalty.
                if(Response.result == ResultReplyTimeout)
					Response.result = ResultFinished;

				// Positive results are negated into error codes. Any code that is not transient
				// adds 5 to RetryCnt, so the retry check below exceeds 4 and stops at once. For
				// example, 2 becomes -2, RetryCnt goes from 0 to 5 and then 6, and the run breaks.
				if (Response.result > ResultOk)
				{
					ReturnCode = (Response.result * (-1));
					if(ReturnCode != ResultDelay &&
						ReturnCode != ResultBusy &&
						ReturnCode != ResultIsOpening &&
						ReturnCode != ResultReplyTimeout)
					{
						RetryCnt += 5;	// assume error cause by drive
					}
				}
				else // <= 0
				{
					ReturnCode = Response.result;
				}

				if (ReturnCode != ResultOk)
                {
					// RetryCnt is reset only after a successful write. Because i is not
					// incremented, continue repeats the same job.
					RetryCnt++;				
					if(RetryCnt > 4)
						break;	// too much ...
					// repeat same job ..
					continue;
				}

				// do NOT call for service replies !!
				if(Service[i] < 0)
				{ 
					// Data values from -1 to -17 become -18, while -18 and below and non-negative
					// values pass through unchanged.
					ReturnCode = RspData[0];
					if(ReturnCode < 0 && ReturnCode > ResultNotValidResult)
						ReturnCode = ResultNotValidResult;	// to avoid "warning" codes !
					// end, during reply check ...
					break;
                }

                // jump forward, so retries also for READ possible !!!
                RetryCnt = 0;
                i++;
			}

			// Reached both by break and by normal loop exit, so the channel is closed on every
			// path after a successful open.
			myServ.CloseChannel(Channel);

            return ReturnCode;
		}

		// ---------------------------------------------

		int parseText(string s)
		{
			NumberStyles style = NumberStyles.Integer;

			//simple: hex inputs start with 0x or end with h
			try
            {
				s = s.ToLower();
				// "1Fh" becomes "1f" and parses as 31. TrimEnd strips every trailing 'h'.
				if (s.EndsWith("h"))
				{
					s = s.TrimEnd(new char[] { 'h' });
					style = NumberStyles.HexNumber;
				}
				if (s.StartsWith("0x"))
				{
					// "0x0a" becomes "0a", which is 10.
					s = s.Substring(2);
					style = NumberStyles.HexNumber;
				}

				return int.Parse(s, style);
			}
			catch
			{
				// Text that does not parse is an argument error.
				ArgError = true;
				// Main checks ArgError only after all arguments are parsed, so one bad number
				// rejects the whole command line.
				return 0;
			}
		}

		// ----------------------------------------------
		// callback interface
		void IServicesCallback.ServiceResponse(ReqEntry rsp, string text, params int[] data)
		{
			// Store the reply first: once the flag is cleared, run() reads Response and RspData.
            Response = rsp;
			RspText = text;
			RspData = data;
			WaitingForRsp = false;
		}

	}
}
