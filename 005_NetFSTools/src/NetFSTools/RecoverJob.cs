/*
 * Runs a pausable, stoppable background job that copies the files of a FileSystemBlock to disk.
 * Start passes the block and a RecoverConfiguration to JobProc. JobProc asks the configuration for
 * the files, has the block's provider prepare one recover context for all of them, and then, for
 * each file, builds a target name and calls RecoverFile. RecoverFile copies the file's linear
 * space through one shared transfer buffer using native create and write calls. Each outcome is
 * reported through OnRecoverFileOk or OnRecoverFileError, while configuration subclasses decide
 * which files are taken and what happens to a failed output file.
 */
using System;
using System.Collections.Generic;
using Common;
using System.Runtime.InteropServices;
using System.IO;

namespace NetFSTools
{
	[ManageableJobPausable]
	[ManageableJobStopable]
	public class RecoverJob : ReportableThreadJob
	{

		public delegate void OnRecoverFileErrorProc(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, String NotRecoveredName, Exception E);
		public delegate void OnRecoverFileOkProc(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, String RecoveredName);

		public event OnRecoverFileErrorProc OnRecoverFileError;
		public event OnRecoverFileOkProc OnRecoverFileOk;

		/// <summary>
		/// Both events start out holding the virtual DoOn handlers, so subclasses can react to
		/// results by overriding those handlers.
		/// </summary>
		public RecoverJob(int ReportingPeriod) : base(0, ReportingPeriod)
		{
			SuppressJobException = true;
			OnRecoverFileOk = new OnRecoverFileOkProc(DoOnRecoverFileOk);
			OnRecoverFileError = new OnRecoverFileErrorProc(DoOnRecoverFileError);
		}

		protected virtual void DoOnRecoverFileOk(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, String RecoveredName)
		{
		}

		protected virtual void DoOnRecoverFileError(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, String NotRecoveredName, Exception E)
		{
		}

		public abstract class RecoverConfiguration
		{
			public bool ForceFileRecovery = false;

			private FileSystemBlock __FSBlk;
			private RecoverJob __Job;

			public RecoverConfiguration(FileSystemBlock FSBlk, RecoverJob Job)
			{
				this.__FSBlk = FSBlk;
				this.__Job = Job;
			}

			protected FileSystemBlock FSBlock
			{
				get { return __FSBlk; }
			}

			protected RecoverJob Job
			{
				get { return __Job; }
			}

			public abstract IEnumerable<FSFileItem> EnumFilesToRecover();

			private String __RecoverFolderName = "";
			public String RecoverFolderName
			{
				get { return __RecoverFolderName; }
				// Trailing slashes and backslashes are stripped, so "out//" becomes "out";
				// GenerateFileName then appends the node path directly.
				set
				{
					__RecoverFolderName = value;
					int FinalLen = __RecoverFolderName.Length;
					while (FinalLen > 0 &&
						(__RecoverFolderName[FinalLen - 1] == '\\' ||
						 __RecoverFolderName[FinalLen - 1] == '/')) FinalLen--;
					__RecoverFolderName = __RecoverFolderName.Substring(0, FinalLen);
				}
			}

			public bool DeleteUnsuccessfulRecoveredFiles = true;
			public String ForcedRecoveryLogSuffix = "-force.log";

			public char DataStreamDelimitter = ':';

			public UInt32 TransferBufferSize = 1024 * 1024;
			 
			/// <summary>
			/// The target name is the folder followed by the block's node path for the item, with
			/// DataStreamDelimitter passed to NodePath.
			/// </summary>
			public virtual String GenerateFileName(FSFileItem Item)
			{
				return RecoverFolderName + FSBlock.NodePath(Item, DataStreamDelimitter);
			}

			public virtual bool BasicPredRecoverControl(FSFileItem Item, Segment FirstDataBulk, String FileNameOnDisk)
			{
				return true;
			}

			public virtual void PostRecoverControl(FSFileItem Item, string RecoveredFileName)
			{
			}

			/// <summary>
			/// This runs after RecoverFile has closed the output handle, so the partial file can be
			/// deleted.
			/// </summary>
			public virtual void ActionOnRecoveryFail(FSFileItem Item, String RecoveryFileName, Exception E)
			{
				if (DeleteUnsuccessfulRecoveredFiles &&
					System.IO.File.Exists(RecoveryFileName)) System.IO.File.Delete(RecoveryFileName);
			}

			public virtual void ActionOnRecoverySuccess(FSFileItem Item, String RecoveryFileName)
			{
			}
		}

		public class UserSelectedFilesConfiguration : RecoverConfiguration
		{
			public UserSelectedFilesConfiguration(FileSystemBlock FSBlk, RecoverJob Job) : base(FSBlk, Job) { }

			public enum UnmarkFilePolicy
			{
				DoNotUnmark,
				UnmarkSuccessfulRecovered,
				UnmarkAllProcessed
			}

			public UnmarkFilePolicy UnmarkPolicy;

			public override IEnumerable<FSFileItem> EnumFilesToRecover()
			{
				foreach (FSFileItem Item in FSBlock.EnumFileItems())
					if (Item.IsUserSelected)
						yield return Item;
			}
		}

		public class RecoverAllAutoConfiguration : RecoverConfiguration
		{
			public RecoverAllAutoConfiguration(FileSystemBlock FSBlk, RecoverJob Job) : base(FSBlk, Job) { }

			public override IEnumerable<FSFileItem> EnumFilesToRecover()
			{
				foreach (FSFileItem Item in FSBlock.EnumFileItems())
					yield return Item;
			}
		}

		public void Start(FileSystemBlock FSBlk, RecoverConfiguration Configuration)
		{
			base.Start(new object[] { FSBlk, Configuration });
		}

		/// <summary>
		/// Creates every parent folder of FileName but not the last element. For "C:\a\b\f.txt",
		/// the loop creates "C:\", "C:\a" and "C:\a\b", and ends with current naming the file,
		/// which is never created. A leading separator yields an empty first element, so creation
		/// starts from the root.
		/// </summary>
		private void MakePath(String FileName)
		{
			String[] Folders = FileName.Split(new char[] { '/', '\\' });
			String current = Folders[0] == "" ? System.IO.Path.DirectorySeparatorChar.ToString() : Folders[0] + System.IO.Path.DirectorySeparatorChar;
			if (!System.IO.Directory.Exists(current)) System.IO.Directory.CreateDirectory(current);
			for (int i = 1; i < Folders.Length; i++)
			{
				if (!System.IO.Directory.Exists(current)) System.IO.Directory.CreateDirectory(current);
				current = System.IO.Path.Combine(current, Folders[i]);
			}
		}

		#region Structures and imports

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error report the native error code after a failed
		/// create or write.
		/// </summary>
		[DllImport("LLHelpers.dll", EntryPoint = "__CreateFile", SetLastError = true,
			CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr __CreateFile(String Name);

		[DllImport("LLHelpers.dll", EntryPoint = "__WriteFile", SetLastError = true,
			CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool __WriteFile(IntPtr Handle, IntPtr Data, UInt32 DataSize);

		[DllImport("LLHelpers.dll", SetLastError = true,
			CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool CloseDevice(IntPtr H);
		#endregion

		private void RecoverFile(FileSystemBlock FSBlk, FSFileItem Item, String RecoverTargetName, Object RecoverContext, RecoverConfiguration Config, Segment RecoverBuffer)
		{
			MakePath(RecoverTargetName);

			// A handle of -1 means the create failed; the same value later marks a handle that has
			// already been closed.
			IntPtr H = __CreateFile(RecoverTargetName);
			if (H.ToInt32() == -1)
			{
				throw new IOException("File create error: " + Marshal.GetLastWin32Error());
			}

			try
			{
				try
				{
					ILinearSpace S = FSBlk.Provider.GetFileSpace(Item, FSBlk, RecoverContext);
					UInt64 TotalSize = S.Size;
					UInt64 RestCount = TotalSize;
					UInt64 Offset = 0;
					// A zero-size file skips the loop entirely and is still treated as a success.
					while (RestCount > 0)
					{
						if (IsStopping) throw new OperationCanceledException("Recovery stopped before the whole file was copied");
						// The transfer buffer is one segment reused for every file, so reads and
						// writes into it are serialized. The pausable section brackets each chunk
						// and is always left through finally.
						lock (RecoverBuffer)
						{
							EnterPausableSection();
							try
							{
								UInt32 BufSize = RecoverBuffer.Size;
								// The last chunk is cut down to what remains. For 2.5 MiB with a 1
								// MiB buffer, the chunks are 1, 1 and 0.5 MiB, and progress reads
								// 40, 80 and 100 percent.
								if (BufSize > RestCount) BufSize = (UInt32)RestCount;
								S.ReadData(Offset, BufSize, RecoverBuffer);
								if (!__WriteFile(H, RecoverBuffer.Data, BufSize)) throw new IOException("Write error: " + Marshal.GetLastWin32Error());
								Offset += BufSize;
								RestCount -= BufSize;
								if (TotalSize != 0) SetupPercent((UInt32)(Offset * 100 / TotalSize));
								else SetupPercent(100);
							}
							finally
							{
								LeavePausableSection();
							}
						}
					}
					Config.ActionOnRecoverySuccess(Item, RecoverTargetName);
				}
				catch (Exception E)
				{
					// The handle is closed before the failure action so the output file can be
					// deleted. It is then set to -1 so the finally block does not close it a
					// second time.
					CloseDevice(H);
					Config.ActionOnRecoveryFail(Item, RecoverTargetName, E);
					H = new IntPtr(-1);
					throw E;
				}
			}
			finally
			{
				SetupPercent(100);
				if (H.ToInt32() != -1) CloseDevice(H);
			}
		}

		protected sealed override void JobProc(object Context)
		{
			if (Context is Object[])
			{
				Object[] o = (Object[])Context;
				// Start always passes exactly two elements: the block first and the configuration
				// second.
				if (o.Length != 2) throw new InvalidOperationException("Invalid argument number to RecoverJob: " + o.Length);
				bool OldSuppress = SuppressJobException;
				// SuppressJobException is false while the arguments are checked and the recover
				// context is prepared; its previous value is restored afterwards.
				SuppressJobException = false;
				FileSystemBlock FSBlk;
				if (!(o[0] is FileSystemBlock)) throw new InvalidOperationException("Invalid argument to RecoverJob: " + o[0].GetType().Name);
				else FSBlk = (FileSystemBlock)o[0];
				RecoverConfiguration C;
				if (!(o[1] is RecoverConfiguration)) throw new InvalidOperationException("Invalid argument to RecoverJob: " + o[1].GetType().Name);
				else C = (RecoverConfiguration)o[1];
				// The files are collected first because the provider prepares one context for the
				// whole list, and the list's count becomes TotalActions.
				List<FSFileItem> Files = new List<FSFileItem>();
				foreach (FSFileItem Item in C.EnumFilesToRecover()) Files.Add(Item);

				Object RecoverContext = FSBlk.Provider.PrepareRecoverContext(FSBlk, Files);
				SuppressJobException = OldSuppress;

				TotalActions = (UInt32)Files.Count;

				// One buffer of TransferBufferSize bytes, 1 MiB by default, serves every file in
				// this run.
				Segment Transfer = new Segment(C.TransferBufferSize);

				foreach (FSFileItem Item in Files)
				{
					if (IsStopping) break;
					SetupActionAndIncrement(Item.Name);
					String RecoverTargetName = C.GenerateFileName(Item);
					// A failure on one file is reported and the loop moves on to the next file;
					// only a stop request ends the run early.
					try
					{
						RecoverFile(FSBlk, Item, RecoverTargetName, RecoverContext, C, Transfer);
						SyncronizedCall(OnRecoverFileOk,new Object[]{ this,FSBlk, Item, RecoverTargetName});
					}
					catch (Exception e)
					{
						SyncronizedCall(OnRecoverFileError,new Object[]{ this,FSBlk, Item, RecoverTargetName, e});
					}
				}
			}
			else throw new InvalidOperationException("Invalid arguments for RecoverJob: " + Context.GetType().Name);
		}
	}
}
