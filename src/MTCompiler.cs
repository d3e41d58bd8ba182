using System;
using System.Collections.Generic;
using System.Threading;

namespace Compilers
{
	/// <summary>
	/// Class used to identify which task must handle any thread.
	/// </summary>
	public class ThreadParams
	{
		/// <summary>
		/// Index used to identify any thread.
		/// </summary>
		public int Index;
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public ThreadParams(int Index)
		{
			this.Index = Index;
		}
	}
	
	/// <summary>
	/// Class used to help the compiler to process the AST in multicore.
	/// </summary>
	public class MTCompiler
	{
		/// <summary>
		/// Reference to the current CompilerState.
		/// </summary>
		public CompilerState State;

		/// <summary>
		/// List with all the identifiers.
		/// </summary>
		public List<Identifier> Identifiers = new List<Identifier>();

		/// <summary>
		/// Reference to the GlobalScopeNode.
		/// </summary>
		public GlobalScopeNode GlobalScope;

		/// <summary>
		/// Number of the identifiers already processed.
		/// </summary>
		public int ProcessedFuncs;

		/// <summary>
		/// Result of the compiling:
		/// true if the compiling succeeded, false if there was atleast one error.
		/// </summary>
		private bool Result = true;

		/// <summary>
		/// Barrier used to prevent a thread from continuing before the others.
		/// </summary>
		public Barrier Barrier;

		/// <summary>
		/// Object used to synchronize the threads.
		/// </summary>
		private Object SyncObject = new Object();
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="State">Reference to the current CompilerState.</param>
		/// <param name="GlobalScope">Reference to the GlobalScopeNode.</param>
		public MTCompiler(CompilerState State, GlobalScopeNode GlobalScope)
		{
			this.State = State;
			this.GlobalScope = GlobalScope;
		}

		/// <summary>
		/// Executes the MultiTasking.
		/// </summary>
		/// <returns>True if the execution succeeded, false otherwise.</returns>
		public bool Run()
		{
			bool SingleThread = true;
			// With SingleThread set to true, CoreCount is always 1, and the core count warning is always
			// added.
			int CoreCount = SingleThread ? 1 : Environment.ProcessorCount;
			
			if (CoreCount != Environment.ProcessorCount || SingleThread)
			{
				State.Messages.Add(MessageId.CoreCountWarning);
			}

			// The barrier needs one participant per thread; with a single thread Block does
			// nothing.
			if (CoreCount != 1)
			{
				Barrier = new Barrier(CoreCount);
			}
			else
			{
				Barrier = null;
			}
			// The calling thread works as index 0, so only CoreCount - 1 extra threads are
			// started.
			Thread[] Threads = new Thread[CoreCount - 1];
			
			ThreadParams Params = null;
			for (int i = 1; i < CoreCount; i++)
			{
				Threads[i - 1] = new Thread(this.CompilerThread);
				Params = new ThreadParams(i);
				Threads[i - 1].Start(Params);
			}
			
			Params = new ThreadParams(0);
			// The calling thread must run its share too, or the others would wait at the barrier
			// forever.
			CompilerThread(Params);

			for (int i = 0; i < CoreCount - 1; i++)
			{
				Threads[i].Join();
			}

			return Result;
		}

		/// <summary>
		/// Function that processes all the identifiers.
		/// </summary>
		/// <param name="p_oParams">Params.</param>
		public void CompilerThread(Object p_oParams)
		{
			ThreadParams Params = p_oParams as ThreadParams;
			int Index = Params.Index;
			MultiPlugIn PlugIn = GlobalScope.GetPlugIn();
			
			foreach (Identifier Id in MIdentifier())
			{
				ProcessId(PlugIn, Id);
			}
			
			// Every identifier is processed before any thread starts generating assembly.
			Block();
			
			// Result is read after the barrier, so all threads see the same value: either all
			// leave here, or all reach the next barrier.
			if (!Result) return;
			
			// One thread resets the shared counter between two barriers. This keeps any thread
			// from still drawing first-pass items, or starting the second pass, before the reset.
			if (Index == 0) ProcessedFuncs = 0;
			
			Block();
			
			foreach (Identifier Id in MIdentifier())
			{
				Function Func = Id as Function;
				if (Func != null && Func.DeclInThis && Func.FunctionScope != null)
				{
					Func.FunctionScope.CreateAsmCode();
				}
			}
		}

		/// <summary>
		/// Prevents any thread from continuing until all of them arrive.
		/// </summary>
		private void Block()
		{
			if (Barrier != null)
				Barrier.SignalAndWait();
		}

		/// <summary>
		/// Processes an identifier.
		/// </summary>
		/// <param name="PlugIn">The PlugIn where the identifier will be processed.</param>
		/// <param name="Id">The identifier to be processed.</param>
		private void ProcessId(MultiPlugIn PlugIn, Identifier Id)
		{
			if (!Id.DeclInThis) return;
			if (Id is Function)
			{
				Function Func = Id as Function;
				if (Func.FunctionScope != null && !Func.FunctionScope.ProcessCode())
				{
					// Result only ever changes from true to false, so concurrent writes agree.
					Result = false;
				}
			}
			else if (Id is Variable)
			{
				Variable Var = Id as Variable;
				if (Var.InitString != null && !Var.CalcValue(PlugIn, false))
				{
					Result = false;
				}
			}
		}

		/// <summary>
		/// Returns the first identifier to be processed by any thread and removes him from the identifiers to be processed.
		/// </summary>
		/// <returns>The first identifier to be processed or null if it doesn't exists anymore.</returns>
		public Identifier GetIdentifier()
		{
			// The lock hands each identifier to exactly one thread, even when several threads call
			// this at once.
			lock (SyncObject)
			{
				Identifier Id = null;
				if (ProcessedFuncs < Identifiers.Count)
				{
					Id = Identifiers[ProcessedFuncs];
					ProcessedFuncs++;
				}

				return Id;
			}
		}

		/// <summary>
		/// Iterator.
		/// </summary>
		public IEnumerable<Identifier> MIdentifier()
		{
			// All threads draw from the same counter, so the loop ends once the list is used up.
			while (true)
			{
				Identifier Id = GetIdentifier();
				if (Id == null) break;
				yield return Id;
			}
		}
	}
}
