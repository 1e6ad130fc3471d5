/*
 * Forwards graph operations for one ScanGraph to LLHelpers.dll exports, passing the graph's
 * QuickGraphHandle to each. NewData and ChangeLBA then invalidate the graph so it repaints;
 * StopGraph does not. LastWaitingDelta calls an export that takes no handle, so its value is not
 * tied to this graph.
 */
using System;

using System.Runtime.InteropServices;

namespace GUILib
{
	public class ScanGraphInterface
	{
		ScanGraph __ScanGraph;

		/// <summary>
		/// Cdecl must match how the native exports were built, or the stack is left unbalanced
		/// after each call.
		/// </summary>
		[DllImport("LLHelpers.dll", EntryPoint = "OnNewData", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		private static extern void DoNewData(IntPtr graph, int time_ms, int background);
		/// <summary>
		/// By default bool is marshalled as a 4-byte Win32 BOOL, so the native makeIndent parameter
		/// must have that size.
		/// </summary>
		[DllImport("LLHelpers.dll", EntryPoint = "ChangeLBA", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		private static extern void DoChangeLBA(IntPtr graph, long lba, bool makeIndent);
		[DllImport("LLHelpers.dll", EntryPoint = "StopGraph", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		private static extern void DoStopGraph(IntPtr graph);
		[DllImport("LLHelpers.dll", EntryPoint = "GetLastWaitReadyTimeDelta", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		private static extern long DoGetLastWaitReadyTimeDelta();

		internal ScanGraphInterface(ScanGraph scanGraph)
		{
			__ScanGraph = scanGraph;
		}
		public void NewData(int timeMs, int background)
		{
			DoNewData(__ScanGraph.QuickGraphHandle, timeMs, background);
			__ScanGraph.Invalidate();
		}
		public void ChangeLBA(long lba, bool makeIndent)
		{
			DoChangeLBA(__ScanGraph.QuickGraphHandle, lba, makeIndent);
			__ScanGraph.Invalidate();
		}
		public void StopGraph()
		{
			DoStopGraph(__ScanGraph.QuickGraphHandle);
		}

		public long LastWaitingDelta { get { return DoGetLastWaitReadyTimeDelta(); } }
	}
}
