using System;
using System.IO;
using System.Collections.Generic;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Imports tokens from a file, YubiKey, etc, into a TokensContainer
	/// </summary>
	public abstract class Importer : IDisposable
	{
		public delegate void ProgressCallback(int percentDone, string status);
		// Route log messages resulting from the import into our own LogCapture object.
		private readonly LogCapture logCapturer;
		/// <summary>
		/// Set when the import failed with an exception
		/// </summary>
		public bool importStatus;
	    private List<String> _deletedContainerDNs = new List<string>();
		
		/// <summary>
		/// Create a new Importer
		/// </summary>
		protected Importer()
		{
			// The appender is attached to the root logger, so it captures messages from every
			// logger in the process while this importer is alive, not only from the import itself.
			Hierarchy hierarchy = LogManager.GetRepository() as Hierarchy;

			this.logCapturer = new LogCapture
			{
				Layout = new PatternLayout("%message%newline%exception"),
				Threshold = Level.Info
			};
			
			// AppenderSkeleton needs ActivateOptions after its Layout and Threshold are set; Info
			// as the threshold keeps debug output out of the results log.
			logCapturer.ActivateOptions();
			
			if(hierarchy != null)
				hierarchy.Root.AddAppender(this.logCapturer);
			
			this.importStatus = false;
		}
		
		/// <summary>
		/// Stop capturing log messages.
		/// </summary>
		public void Dispose()
		{
			// Dispose must run to detach the appender; otherwise it keeps collecting messages from
			// later work for as long as the repository lives.
			Hierarchy hierarchy = LogManager.GetRepository() as Hierarchy;
			
			if(hierarchy != null)
				hierarchy.Root.RemoveAppender(this.logCapturer);
			
			GC.SuppressFinalize(this);
		}
		
		#region Public properties
		/// <summary>
		/// The token container that we're importing into.
		/// </summary>
		public TokensContainer TargetContainer
		{
			get; set;
		}
		
		/// <summary>
		/// returns the propertysheetpage type that should be inserted into the wizard flow in token import wizard after SelectContainerPage
		/// </summary>
		public Type PageAfterChooseTargetContainer
		{
			get; set;
		}
		
		/// <summary>
		/// Log information from the import operation.
		/// </summary>
		public string ImportLog
		{
			get
			{
				return logCapturer.CapturedText;
			}
		}
		
		/// <summary>
		/// If an exception was thrown for this import, it's stored here to make it
		/// available to the result page.
		/// </summary>
		public System.Exception ImportException
		{
			get; private set;
		}
		
		/// <summary>
		/// Number of tokens imported.
		/// </summary>
		public int NumImported
		{
			get; private set;
		}
		
		/// <summary>
		/// Number of tokens that were in the import, but already existed in the target directory.
		/// </summary>
		public int NumAlreadyExisting
		{
			get; private set;
		}
		
		/// <summary>
		/// Number of error messages that were logged.
		/// </summary>
		public int NumErrors
		{
			get
			{
				return logCapturer.NumErrors;
			}
		}
		
		/// <summary>
		/// Number of warning messages that were logged.
		/// </summary>
		public int NumWarnings
		{
			get
			{
				return logCapturer.NumWarnings;
			}
		}
		#endregion

		#region Writing data to the target
		protected abstract void DoImport(ProgressCallback progressCallback);
		
		/// <summary>
		/// Import the newly selected tokens, and progressively update progress reports via
		/// the <code>progressCallback</code>.
		///
		/// Progress reports are made by the worker thread that invokes this method, hence
		/// the object instance invoked by the progress updater is responsible for marshalling
		/// progress updates onto the UI thread if appropriate.
		/// </summary>
		/// <param name="progressCallback">Object to notify of progress updates</param>
		public void Import(ProgressCallback progressCallback)
		{
			// Any exception is logged and stored instead of rethrown, so callers must check
			// ImportException or importStatus rather than expect a throw.
			try 
			{
			    // Sample-token flags are recomputed before the import, so they reflect the
			    // directory as it stood just before the new tokens were added.
			    UpdateDemoTokenStatus();
				DoImport(progressCallback);
			}
			catch(Exception e) 
			{
				// This error is also counted by the capture appender, so NumErrors is at least one
				// whenever ImportException is set.
				log.Error("Error during import", e);
				this.ImportException = e;
				importStatus = true;
			}
		}			
		
		public IEnumerable<string> DeletedContainerDNs
		{
		    get { return _deletedContainerDNs; }
		}
		
		public bool HasDemoSoftTokens
		{
		    get; private set;
		}

		public bool HasDemoHardTokens
		{
		    get; private set;
		}
		
		public void DeleteDemoSoftTokens()
		{
		    DeleteDemoTokens("(&(galtemexIsSample=1)(objectClass=galtemexMobileSoftToken))");
		}
		
		public void DeleteDemoHardTokens()
		{
		    // Everything flagged as a sample that is not a mobile soft token counts as hard,
		    // matching the split in UpdateDemoTokenStatus.
		    DeleteDemoTokens("(&(galtemexIsSample=1)(!(objectClass=galtemexMobileSoftToken)))");
		}
		
		private void UpdateDemoTokenStatus()
		{
			this.HasDemoSoftTokens = false;
			this.HasDemoHardTokens = false;
				
		    // TargetContainer must be set before Import; a null container throws here and is
		    // reported through ImportException.
		    GalteMexPartition partition = TargetContainer.Partition;

		    foreach(IToken token in partition.GetTokens("(galtemexIsSample=1)"))
		    {
		        if(token is MobileSoftToken)
		        {
		            HasDemoSoftTokens = true;
		        }
		        else
		        {
		            HasDemoHardTokens = true;
		        }
		    }
		}
		
		private void DeleteDemoTokens(string ldapFilter)
		{
		    log.DebugFormat("DeleteDemoTokens: filter is {0}", ldapFilter);
		    
		    GalteMexPartition partition = TargetContainer.Partition;
		    
		    // Parent DNs are keyed upper-case so that containers match regardless of the case each
		    // DN happens to be written in.
		    Dictionary<string, bool> sampleParents = new Dictionary<string, bool>();

		    foreach(IToken token in partition.GetTokens(ldapFilter))
		    {
		        log.DebugFormat("deleting sample token {0}", token);
		        string parentDn = DirectoryUtils.GetParentDN(token.DistinguishedName);
		        sampleParents[parentDn.ToUpperInvariant()] = true;
		        token.Delete();
		    }

		    TokensContainer root = TargetContainer.Partition.GetRootTokensContainer();
		    
		    // Only containers that held a deleted sample token are considered, and each is removed
		    // only if it is now empty.
		    foreach(TokensContainer container in root.GetSubcontainersInSubtree())
		    {
		        if(!sampleParents.ContainsKey(container.BaseDN.ToUpperInvariant()))
		            continue;
		        
		        log.DebugFormat("checking whether to delete demo container {0}", container.BaseDN);
		        
		        // We don't delete the "Mobile Soft Tokens" container because if we
		        // remove it an error is thrown when deploying a new soft token, since
		        // the system expects it to exist.
		        if(container.IsMobileSoftTokensContainer)
		        {
		            log.Debug("  IsMobileSoftTokensContainer true - skipping");
		            continue;
		        }
		        
		        bool deleted = container.DeleteIfEmpty();
		        if(deleted) {
		            this._deletedContainerDNs.Add(container.BaseDN);
		            log.DebugFormat("  deleted");
		        }
		        else
		        {
		            log.DebugFormat("  has child objects");
		        }
		    }    
		}
		#endregion
		
		#region Log capture for results display
		private static readonly ILog log = LogManager.GetLogger(typeof(Importer));
		
		/// <summary>
		/// Messages are formatted into an in-memory writer that grows without limit for the
		/// lifetime of the importer.
		/// </summary>
		private class LogCapture : AppenderSkeleton
		{
			public string CapturedText
			{
				get
				{
					return _sw.ToString();
				}
			}
			
			public int NumErrors
			{
				get; private set;
			}
			
			public int NumWarnings
			{
				get; private set;
			}

			protected override void Append(LoggingEvent loggingEvent)
			{
				// Level.Error is above Level.Warn, so an error increments both counters;
				// NumWarnings therefore counts warnings plus errors.
				if (loggingEvent.Level >= Level.Error)
				{
					this.NumErrors++;
				}
				if (loggingEvent.Level >= Level.Warn)
				{
					this.NumWarnings++;
				}
				this.Layout.Format(_sw, loggingEvent);
			}

			StringWriter _sw = new StringWriter();
		}
		#endregion

		/// <summary>
		/// Define record added to the target container
		/// </summary>
		/// <param name="rec"></param>
		internal void ImportRecord(ImportRecord rec)
		{
			// Each record increments exactly one counter; any other result aborts the import, and
			// the Import wrapper catches it.
			TokensContainer.ImportResult r = TargetContainer.Import(rec);
			
			switch (r)
			{
				case TokensContainer.ImportResult.IMPORTED:
					this.NumImported++;
					break;
				case TokensContainer.ImportResult.ALREADY_EXISTS:
					this.NumAlreadyExisting++;
					break;
				default:
					throw new System.ApplicationException("unrecognized TokensContainer.ImportResult");
			}
		}
    }
}
