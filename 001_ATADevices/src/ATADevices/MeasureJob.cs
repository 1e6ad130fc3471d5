/*
 * Runs a low-priority thread that repeatedly reads measurement blocks from a GPIO driver. It
 * converts each 4-byte record into two values and hands both to every subscriber in a shared list.
 * The list is locked for each record, so code that changes it must lock the same list object.
 * Reading ends when the job is stopping, when a read returns no bytes with a nonzero code, or when
 * a USBExpressException occurs.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools;
using Logger;
using System.Threading;
using System.Collections.Generic;

namespace ATADevices
{
	/// <summary>
	/// DS measurement "job"
	/// </summary>
	[Common.ManageableJobStopableAttribute()]
	public class MeasureJob : ReportableThreadJob
	{
		private List<MeasureSamples> clientsList;
		private IGPIODriver __Driver;
		private bool __DebugMode;

		private object __ILock = new object();

		public MeasureJob(List<MeasureSamples> clients, IGPIODriver Driver, int ReportingPeriod, bool DebugMode)
						:base(1, ReportingPeriod)
		{
			Priority = ThreadPriority.Lowest;
			__Driver = Driver;
			__DebugMode = DebugMode;
			clientsList = clients;

		}

		public void Start()
		{
			Start(null);
		}

		protected override void JobProc(object Context)
		{
			Segment data;
			// These are the default response factors. Both are lowered when the Ethernet module is
			// connected or when the bulk driver reports revision 0x0206.
			double resp_5ms = 0.05, resp_1ms = 0.04;

			if (__Driver is GPIOBulkDriverBase)
				data = new Segment(1024);
			else
				data = new Segment(1600);

			if (Ethernet.DSEthernetModule.Instance.IsConnected)
			{
				resp_5ms = 0.04;
				resp_1ms = 0.033;
			}
			
			if (__Driver is GPIOBulkDriver && ((GPIOBulkDriver)__Driver).Revision == 0x0206)
			{
				resp_5ms = 0.04;
				resp_1ms = 0.033;
			}
			
			double range = 1.25;
			uint BytesReceived = 0;
			long ct = Timers.GetPerformanceCounter();
			uint ret;
	
			while (!this.IsStopping)
			{
				try
				{
					ret = __Driver.ReadMeasure(data.Size, data, __Driver.ReadTimeout, ref BytesReceived);
					if (BytesReceived == 0)
					{
						
						if(ret !=0 )
						{ 
							Log.WriteLine("GPIO", LogSeverity.Error, "Measure data was not received (in {0} ms). \nUSBRead returned {1}\nRead timeout was {2}.\n Terminating measuring...", Timers.PerformanceDifferenceMs(ct), ret, __Driver.ReadTimeout);
							break;
						}
					}
					ct = Timers.GetPerformanceCounter();

					uint tr = 0;
					// Each record holds the 5 ms word at bytes 0-1 and the 1 ms word at bytes 2-3,
					// and each word has its bytes swapped after reading, so a raw 0x3412 becomes
					// 0x1234. Leftover bytes fewer than 4 are ignored.
					for (tr = 0; tr+4 <= BytesReceived; tr+=4)
					{
						ushort data_1ms, data_5ms;
						ushort rawdata_1ms = (ushort)Marshal.ReadInt16(data.Data, (int)tr+2);
						ushort rawdata_5ms = (ushort)Marshal.ReadInt16(data.Data, (int)tr);
						
						data_1ms = (ushort)(((rawdata_1ms & 0xFF) << 8) | ((rawdata_1ms & 0xFF00) >> 8));
						data_5ms = (ushort)(((rawdata_5ms & 0xFF) << 8) | ((rawdata_5ms & 0xFF00) >> 8));

						// Each value is raw/1024 × 0.125 / response × 1000. For example, 1024 with
						// the 5 ms response of 0.05 gives 2500.
						double l1 = ((double)data_1ms / 0x400) * range/10 / resp_1ms * 1000.0;
						double l5 = ((double)data_5ms / 0x400) * range/10 / resp_5ms * 1000.0;

						try
						{
							Monitor.Enter(clientsList);
							// An empty list exits only this record loop. The outer read loop keeps
							// running.
							if(clientsList.Count == 0)
								break;
							//if client instances count > 1 then you can block measure process while not all subscribers receive the measure!!
							for(int i=0; i < clientsList.Count; i++)
							{
								clientsList[i].AddSample(l5, l1); //add samples to each client
							}
						}
						finally
						{
							Monitor.Exit(clientsList);
						}
					}

					//if Blocking IO we should pause the thread
					if(__Driver is GPIOBulkDriver)
						Thread.Sleep(50);
					

				}
				catch(USBExpressException e)
				{
					Log.WriteLine("MeasureJob", LogSeverity.Error, "Measuring stopped: " + e.Message);
					break;
				}
			}
			Console.WriteLine("Current read cycle finished.");
		}
	}
}
