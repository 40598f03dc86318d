/*
 * Watches the system's smart card readers through WinSCard and raises events when a card is
 * inserted or removed or a preferred terminal is found. The private constructor establishes a
 * context, lists the readers and starts a BackgroundWorker that polls status changes for them. The
 * reader list is filtered by registry settings, and one reader is picked as active by name. The
 * reader list and the states array are shared between the caller's thread and the polling thread.
 * Setting Interrupt tears all of this down or builds it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace SmartTerminal
{

	


	public sealed class SmartCardManager : IDisposable
	{
		
		
		/// <summary>
		/// Created when the type is first used, so the first call to GetManager already has a
		/// context, a reader list and a running poll loop if any reader was found.
		/// </summary>
		static readonly SmartCardManager ManagerSingleton = new SmartCardManager();

		
		/// <summary>
		/// CardInserted and CardEjected are raised from the worker's DoWork thread, not from the
		/// thread that subscribed; TerminalReady is raised on whichever thread runs ListReaders.
		/// </summary>
		public event EventHandler CardInserted;
		public event EventHandler CardEjected;
		public event EventHandler TerminalReady;

	
		
		
		string activeReaderName;
		/// <summary>
		/// Holds one entry per listed reader, in the same order as the list; CurrentState keeps the
		/// last state seen and is handed back to GetStatusChange, and setting the array to null
		/// ends the poll loop.
		/// </summary>
		ReaderState[] states;
		SmartcardContextSafeHandle context;
		SmartcardErrorCode lastErrorCode;
		bool disposed = false;

		
		List<string> availableReaders;
		BackgroundWorker worker;

		bool interrupt;
		BackgroundWorker backgroundWorker;

		public bool Interrupt{

			get{
				return interrupt;
			}
			// True cancels and disposes the poll worker, clears the states and disposes the
			// context; false runs the full setup again with a new context, reader list and worker.
			set{
				interrupt = value;
				if(interrupt){
					if(backgroundWorker != null)
					{
						backgroundWorker.CancelAsync();
						backgroundWorker.Dispose();
					}
					this.states=null;
					context.Dispose();
					
				}else{
					InitializeSmartCardManager();
				}
			}
		}


		/// <summary>
		/// Only stores the given list and worker; it neither establishes a context nor starts
		/// polling.
		/// </summary>
		public SmartCardManager(List<string> availableReaders, BackgroundWorker worker)
		{
			this.availableReaders = availableReaders;
			this.worker = worker;
		}
		
		

		private SmartCardManager()
		{
			InitializeSmartCardManager();
		}

		/// <summary>
		/// The context must be set up before ListReaders, which then finds HasContext true and
		/// reuses it; two readers, for example, give a states array of length 2 with each Reader
		/// name filled in and the other fields at their default values.
		/// </summary>
		private void InitializeSmartCardManager()
		{
			this.context = new SmartcardContextSafeHandle();

			this.EstablishContext();
			List<string> readers =  this.ListReaders();
			this.states = new ReaderState[readers.Count];

			for (int i = 0; i <= readers.Count - 1; i++)
				this.states[i].Reader = readers[i];

			backgroundWorker = new BackgroundWorker();
			backgroundWorker.WorkerSupportsCancellation = true;
			// With no readers the worker is created but never started, so GetStatusChange is never
			// called with an empty array; it is still stored so Dispose and Interrupt can cancel
			// it.
			if (readers.Count > 0)
			{
				backgroundWorker.DoWork += WaitChangeStatus;
				backgroundWorker.RunWorkerAsync();
			}
			// The list returned by ListReaders becomes availableReaders, which is also the object
			// MonitorLock hands out.
			this.availableReaders = readers;
			this.worker = backgroundWorker;
		}
		
		private void OnCardInserted(EventArgs e)
		{            
			if (CardInserted != null)
				this.CardInserted(this, e);
		}
		private void OnCardEjected(EventArgs e)
		{            
			if (CardEjected != null)
				this.CardEjected(this, e);
		}

		private void OnTerminalReady(EventArgs e)
		{
			if(TerminalReady != null)
				this.TerminalReady(this,e);
		}

		public string ActiveReaderName
		{
			get
			{
				return activeReaderName;
			}
			set
			{
				// A null value is ignored, so once a reader name is set it can be replaced but not
				// cleared.
				if (value != null)
				{
					activeReaderName = value;
				}
			}
		}
		
		

		#region IDisposable Members
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// The disposed flag makes later calls do nothing; states is cleared first so the poll
			// loop stops at its next check before the worker and context are released.
			if (!this.disposed)
			{
				if (disposing) 
				{
				}
				this.states = null;

				this.worker.CancelAsync();
				this.worker.Dispose();
				this.context.Dispose(); 
				
			}
			this.disposed = true;         
		}
		#endregion

		// a singleton that should be re-established when 
		// the context make it appear to be lost.

		public static SmartCardManager GetManager()
		{
			 return ManagerSingleton;
		}


		

		/// <summary>
		/// Makes the native call only when the handle is invalid; the result is kept in
		/// lastErrorCode and counts as success only when it is None.
		/// </summary>
		bool EstablishContext()
		{
			if (HasContext)
				return true;

			
			lastErrorCode = (SmartcardErrorCode)UnsafeNativeMethods.EstablishContext(ScopeOption.System, IntPtr.Zero, IntPtr.Zero, ref context);
			return (lastErrorCode == SmartcardErrorCode.None);
		}
		
		#region Background worker
		/// <summary>
		/// Each status call blocks for up to 1000 ms, so a cancellation, a cleared states array or
		/// an invalid context is seen within about a second.
		/// </summary>
		void WaitChangeStatus(object sender, DoWorkEventArgs e)
		{
			 // Runs until cancellation is requested or states is set to null, and each pass holds
			 // the lock on this instance while it checks the context and waits up to 1000 ms for a
			 // change.
			 while (!((BackgroundWorker)sender).CancellationPending && this.states != null)
			 {
				 try 
				 {
					 SmartcardErrorCode status;
					 lock (this)
					 {

						 // An invalid context ends the worker for good rather than skipping one
						 // pass.
						 if (false == this.HasContext)
							 return;

					 status = (SmartcardErrorCode)UnsafeNativeMethods.GetStatusChange(this.context, 1000, this.states, this.states.Length);

					
					 }

					 // A timeout means no reader changed, so the stored states are left as they
					 // are. Any other error leaves them too, after a wait as long as the status
					 // call's.
					 if (status != SmartcardErrorCode.None)
					 {
						 if (status != SmartcardErrorCode.Timeout)
							 Thread.Sleep(1000);
						 continue;
					 }

					 // For example, if the stored state lacks Present and the new state has
					 // Changed and Present, the reader counts as inserted and becomes the active
					 // reader; a new Empty state that was not in the stored one counts as an
					 // ejection.
					 for (int i = 0; i < states.Length; i++)
					 {
						 if ((this.states[i].EventState & CardState.Changed) == CardState.Changed)
						 {
							 SmartcardState evt = SmartcardState.None;

							 if (((this.states[i].EventState & CardState.Present) == CardState.Present) &&
								 ((this.states[i].CurrentState & CardState.Present) != CardState.Present))
							 {
								 evt = SmartcardState.Inserted;
								 if (this.activeReaderName != this.states[i].Reader)
									 this.ActiveReaderName = this.states[i].Reader;
							 }
							 else if (((this.states[i].EventState & CardState.Empty) == CardState.Empty) &&
									  ((this.states[i].CurrentState & CardState.Empty) != CardState.Empty))
								 evt = SmartcardState.Ejected;

							 // No event is raised while the stored CurrentState is None, so the
							 // first change seen from that state only records the new state.
							 if ((evt != SmartcardState.None) && (this.states[i].CurrentState != CardState.None))
							 {
								 switch (evt)
								 {
										 case SmartcardState.Inserted:
										OnCardInserted(new EventArgs());
										break;
									 case SmartcardState.Ejected:
										OnCardEjected(new EventArgs());
										break;
								 }
							 }
							 else
							 {
								 switch (this.states[i].CurrentState)
								 {
									 case CardState.Unknown:
										 break;
									 case CardState.Unpowered:
										 break;
									 case CardState.AttributeMatch:
										 break;
									 case CardState.Ignore:
										 break;
									 case CardState.Exclusive:
										 break;
									 case CardState.InUse:
										 break;
									 case CardState.Mute:
										 break;
									 case CardState.None:
										 break;
									 case CardState.Present:
										 break;
									 case CardState.Unavailable:
										 break;
									 case CardState.Empty:
										 break;
									 case CardState.Changed:
										 break;
								 }
							 }
							 // Copying EventState into CurrentState makes the next GetStatusChange
							 // call wait for a change from this new state instead of reporting the
							 // same change again.
							 this.states[i].CurrentState = this.states[i].EventState;
						 }
					 }
				 }
				 catch {
				 }
			 }
		}

		#endregion

		/// <summary>
		/// Passing a null buffer makes the native call only report the required length, in
		/// characters, in bufferSize; with an invalid context it returns 0 and makes no call.
		/// </summary>
		int GetReaderListBufferSize()
		{
			if (this.context.IsInvalid)
				return 0;

			int bufferSize = 0;
			lastErrorCode = (SmartcardErrorCode)UnsafeNativeMethods.ListReaders(context, null, null, ref bufferSize);
			return bufferSize;
		}
		
		/// <summary>
		/// The lock object is the reader list itself, so code that locks on it and code that
		/// changes that list share the same monitor.
		/// </summary>
		internal object MonitorLock
		{
			get{ return availableReaders;}
		}

		
		/// <summary>
		/// Empties the shared list in place from the end, so every holder of the same list
		/// reference sees it empty.
		/// </summary>
		public void ReleaseReadersList()
		{
			lock(MonitorLock)
			{
				for(int i=availableReaders.Count-1;i>=0;i--)
				{
					 this.availableReaders.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Uses the two-call pattern: it first gets the length, then fills a buffer of that size.
		/// The names come back separated by '\0', so "A\0B\0\0" gives A and B. If no context can be
		/// established, it returns an empty list and does not pick an active reader.
		/// </summary>
		public List<string> ListReaders()
		{
			
			List<string> readerList = new List<string>();
			
			if(EstablishContext()){
			// First thing to do is to retrieve the buffer size which will allow us 
			// to allocate an array that has the correct number of indexes.
				int bufferSize = GetReaderListBufferSize();

			// Allocate the string buffer
			string readerString = new string('\0', bufferSize);
			lastErrorCode = (SmartcardErrorCode)UnsafeNativeMethods.ListReaders(context, null, readerString, ref bufferSize);
				
			
			if (lastErrorCode == SmartcardErrorCode.None)
			{
				bool kontaktlos = this.IsKontaktlos();
				string readerName = string.Empty;
				for (int i = 0; i <= readerString.Length - 1; i++)
				{
					if (readerString[i] == '\0')
					{
						// Consecutive '\0' characters give an empty name, which is skipped, so the
						// final terminator adds no entry.
						if (readerName.Length > 0)
						{
							// When IsKontaktlos is true, only names containing one of the two
							// fixed fragments are kept; otherwise exactly those names are dropped.
							if (kontaktlos)
							{
								if(!readerName.Contains("XX7X-RF") && !readerName.Contains("-CL 0"))
								{
									readerName = string.Empty;
									continue;
								}
							}
							else
							{
								if (readerName.Contains("XX7X-RF") || readerName.Contains("-CL 0"))
								{
									readerName = string.Empty;
									continue;
								}
							}
							readerList.Add(readerName);
							readerName = string.Empty;
						}
					}
					else
					{
						readerName += new String(readerString[i],1);
					}
				}
			}


			GetActiveReader(readerList);
			}

			return readerList;
		}

		#region registry
		
		/// <summary>
		/// Registry.GetValue returns defaultValue when the value name is missing and null when the
		/// key itself does not exist.
		/// </summary>
		public object GetCurrentUserRegistryKey(string key, string defaultValue)
		{
			return Registry.GetValue("HKEY_CURRENT_USER\\Software\\SC-Cash\\Setup" , key, defaultValue);
		}

		
		/// <summary>
		/// Returns true when the first setting equals one of six fixed strings or the second equals
		/// a fixed text; any exception, such as calling ToString on a null result, gives false.
		/// </summary>
		bool IsKontaktlos()
		{
			try{
				string key = this.GetCurrentUserRegistryKey("Akzeptanz", "").ToString();
				if(key == "80470010" || key =="80470011" || key == "80470012" || key == "80470009" || key == "22538229" || key == "22539651")
				return true;

				object value = this.GetCurrentUserRegistryKey("Kartenlesertyp","kontaktierte Karten");
				if(value != null){
				if (value.ToString() == "kontaktlose Karten")
					return true;
				}

				return false;

			}catch{
				return false;
			}
		}


		#endregion

		/// <summary>
		/// Tries four name fragments in a fixed priority order, without regard to case; the first
		/// pass that finds a match raises TerminalReady once and sets ActiveReaderName. For
		/// example, ["X-CL 0", "BOARD 1"] picks "BOARD 1" even though it comes second. With no
		/// match, no event is raised and the active name stays unchanged.
		/// </summary>
		void GetActiveReader(IEnumerable<string> readerList)
		{
			bool ready = false;
			
			
			foreach (string name in readerList)
			{
				if (name.ToUpper().Contains("BOARD")){
					ready = true;
					OnTerminalReady(new EventArgs());
					ActiveReaderName = name;
					break;
				}
			}
			if(!ready)
			{
				foreach (string name in readerList)
				{
					if (name.ToUpper().Contains("XX44")){
						ready = true;
						OnTerminalReady(new EventArgs());
						ActiveReaderName = name;
						break;
					}
				}
			}
			if(!ready)
			{
				foreach (string name in readerList)
				{
					if (name.ToUpper().Contains("CASTLES PISCES")){
						ready = true;
						OnTerminalReady(new EventArgs());
						ActiveReaderName = name;
						break;
					}
				}
			}
			if(!ready)
			{
				foreach (string name in readerList)
				{
					if (name.ToUpper().Contains("-CL")){
						ready = true;
						OnTerminalReady(new EventArgs());
						ActiveReaderName = name;
						break;
					}
				}
			}
		}

		bool HasContext
		{
			get{
				return !this.context.IsInvalid;
			}
		}

		
		/// <summary>
		/// To be called when ever application is
		/// UnInititalized or Sleeps.
		/// </summary>
		public void ResetBindings()
		{
		}
	}
}
