/*
 * Base for background jobs that inspect a cluster space and report text messages of three kinds.
 * Subscribers attach through OnEmit, derived jobs call Emit, and the constructor stores the space
 * that derived jobs read through Space.
 */
using System;
using System.Collections.Generic;

using Common;

namespace NetFSTools
{
	public abstract class BaseSpaceCheckerJob: ReportableThreadJob
	{
		public enum ESpaceCheckerMessageType
		{
			fscmtNotify,
			fscmtError,
			fscmtWarning
		}

		public delegate void EmitSpaceCheckerMessageProc(ESpaceCheckerMessageType MessageType, string Message);

		private EmitSpaceCheckerMessageProc __EmitMessage;
		private IClusterSpace __Space;

		/// <summary>
		/// Add and remove rebuild the delegate chain and swap it in with
		/// Interlocked.CompareExchange, retrying until no other thread changed the field in
		/// between, so concurrent subscriptions are not lost.
		/// </summary>
		public event EmitSpaceCheckerMessageProc OnEmit
		{
			add
			{
				EmitSpaceCheckerMessageProc current = __EmitMessage;
				EmitSpaceCheckerMessageProc expected;
				do
				{
					expected = current;
					EmitSpaceCheckerMessageProc combined = (EmitSpaceCheckerMessageProc)Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange<EmitSpaceCheckerMessageProc>(ref __EmitMessage, combined, expected);
				} while (current != expected);
			}

			remove
			{
				EmitSpaceCheckerMessageProc current = __EmitMessage;
				EmitSpaceCheckerMessageProc expected;
				do
				{
					expected = current;
					EmitSpaceCheckerMessageProc reduced = (EmitSpaceCheckerMessageProc)Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange<EmitSpaceCheckerMessageProc>(ref __EmitMessage, reduced, expected);
				} while (current != expected);
			}
		}

		protected IClusterSpace Space
		{
			get
			{
				return __Space;
			}
		}

		protected void DoEmitCheckerMessage(ESpaceCheckerMessageType MessageType, string Message) 
		{ }
		
		public BaseSpaceCheckerJob(IClusterSpace ASpace, uint TotalActions, int ReportPeriod)
			: base(TotalActions, ReportPeriod)
		{
			// Seeding the chain with the empty handler keeps __EmitMessage non-null, so Emit has a
			// target even before anyone subscribes.
			__EmitMessage = DoEmitCheckerMessage;
			__Space = ASpace;
		}

		protected void Emit(ESpaceCheckerMessageType MessageType, string Message)
		{
			SyncronizedCall(__EmitMessage, MessageType, Message);
		}

		/// <summary>
		/// Starts the job with no parameters object.
		/// </summary>
		public void Start()
		{
			Start(null);
		}
	}
}
