using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using CrashCatcher.Properties;

namespace CrashCatcher {
	public class ErrorReport {
		// these delegates report on when a report is complete or when it makes progress
		// so that the calling code can update the UI, or just wait
		public delegate void ReportProgressDelegate( ErrorReport r );
		public delegate void ReportCompleteDelegate( ErrorReport r );

		public FileInfo app;		// a file reference to the app's .exe
		public FileInfo mod;		// a file reference to the module that really crashed (may be same as app)
		public FileInfo[] files;	// the list of files to include in the package
		/// <summary>
		/// Each new instance gets a fresh id. FromPackage replaces it with the stored one when
		/// present.
		/// </summary>
		public Guid id = Guid.NewGuid();
		public Guid appKey = Guid.Empty;
		public int modOffset;
		public string triage;
		public string comments;
		public int trackingId;
		public Uri followUpURL;
		public int progress;
		public string progressMessage;


		// empty initialization
		public MemoryStream package = new MemoryStream();


		// hidden flags
		bool packaged;
		bool sent;
		bool archived;

		// callback events
		public event ReportProgressDelegate OnProgress;
		public event ReportCompleteDelegate OnComplete;

		// Constructors

		public ErrorReport() {
			files = new FileInfo[0];
		}

		// destructor
		~ErrorReport() {
			// The finalizer still archives a packaged, unsent report that was never cleaned up.
			// It runs on the finalizer thread, so it calls no progress handler, and an exception
			// here would end the process.
			this.OnProgress = null;
			try {
				CleanUp();
			} catch ( Exception ) {

			}
		}

		/// <summary>
		/// Create a new instance of an ErrorReport from an already compiled package
		/// </summary>
		/// <param name="f">FileInfo for the package file</param>
		/// <returns></returns>
		public static ErrorReport FromPackage( FileInfo f ) {
			ErrorReport r = new ErrorReport();

			// first copy the package file into a memory instances
			using ( FileStream fs = f.OpenRead() ) {
				byte[] buffer = new byte[fs.Length];
				fs.Read( buffer, 0, buffer.Length );
				r.package.Write( buffer, 0, buffer.Length );
				// Rewinds the memory stream so ZipFile reads the archive from its first byte.
				r.package.Seek( 0, SeekOrigin.Begin );
				fs.Close();
			}

			// now pull some metadata from the package like the ReportID and AppKey
			ZipFile zf = new ZipFile( r.package );
			ZipEntry ze;

			// see if the report is for one of our apps
			ze = zf.GetEntry( "AppKey.txt" );
			if ( ze != null ) {
				string appKey = new StreamReader( zf.GetInputStream( ze ) ).ReadToEnd();

				// not strictly necessary, but equiv to casting to a Guid
				try {
					r.appKey = new Guid( appKey );

				} catch ( Exception ) {

				}
			}

			// try to get the report id
			ze = zf.GetEntry( "ReportID.txt" );
			if ( ze != null ) {
				string reportId = new StreamReader( zf.GetInputStream( ze ) ).ReadToEnd();
				// Unlike AppKey.txt, a malformed ReportID.txt throws out of FromPackage.
				r.id = new Guid( reportId );
			}

			// close the package and lock in our state for this instance.
			zf.Close();

			// Marking the report as packaged makes BuildReport return early. Marking it as
			// archived stops CleanUp from writing another copy of a package that already came from
			// disk.
			r.packaged = true;
			r.archived = true;

			return r;
		}


		/// <summary>
		/// Look in the application data folder for a directory of previously
		/// assembled report packages that we want to try and send again
		/// </summary>
		/// <returns></returns>
		public FileInfo[] GetUnsentPackages() {
			DirectoryInfo di = new DirectoryInfo( this.UnsentPackageDirectoryName() );
			if ( !di.Exists ) {
				return new FileInfo[0];
			}

			// otherwise list the packages
			return di.GetFiles( "*.zip" );



		}
		private string UnsentPackageDirectoryName() {
			// without a reliable way to reference my documents we'll use the app data instead
			return System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "Unsent Crash Reports" );

		}
		private string UnsentPackageFilePathName() {
			DirectoryInfo di = new DirectoryInfo( this.UnsentPackageDirectoryName() );
			if ( !di.Exists ) {
				di.Create();
			}

			// The file name comes from the first file's last write time, or from the current time
			// when there are no files. It follows the pattern "yyyy-MM-dd HH.mm.ss.zip"; a name
			// another kept report already has gets a number, so that report isn't replaced.
			DateTime time = files.Length > 0 && files[0].Exists ? files[0].LastWriteTime : DateTime.Now;
			string name = time.ToString( "yyyy-MM-dd HH.mm.ss" );
			string pathName = System.IO.Path.Combine( di.FullName, name + ".zip" );
			for ( int n = 2; File.Exists( pathName ); n++ ) {
				pathName = System.IO.Path.Combine( di.FullName, name + " (" + n + ").zip" );
			}

			return pathName;
		}

		/// <summary>
		/// Builds the error report archive and metadata, call when instanciating a new report.
		/// </summary>
		/// <returns></returns>
		public bool BuildReport() {
			if ( this.packaged ) {
				// already done
				return true;
			}

			this.progressMessage = "Packaging Report Contents";
			progress++;
			if ( this.OnProgress != null ) {
				this.OnProgress( this );
			}

			// package up the files together for uploading
			using ( ZipOutputStream zs = new ZipOutputStream( package ) ) {
				// The writer shares the zip stream. Each text entry is flushed before the next
				// PutNextEntry so its bytes land in the right entry.
				using ( StreamWriter sw = new StreamWriter( zs ) ) {
					// Save the APP's unique key
					zs.PutNextEntry( new ZipEntry( "AppKey.txt" ) );
					sw.Write( this.appKey.ToString() );
					sw.Flush();

					progress++;
					if ( this.OnProgress != null ) {
						this.OnProgress( this );
					}

					// Save the ReportID for this
					zs.PutNextEntry( new ZipEntry( "ReportID.txt" ) );
					sw.Write( this.id.ToString() );
					sw.Flush();

					progress++;
					if ( this.OnProgress != null ) {
						this.OnProgress( this );
					}

					// take a snapshot of the version number and resource stuff
					FileVersionInfo appInfo = FileVersionInfo.GetVersionInfo( this.app.FullName );
					FileVersionInfo modInfo = FileVersionInfo.GetVersionInfo( this.mod.FullName );

					// build a string that is a triage slug that we can upload along side this
					StringBuilder sb = new StringBuilder();
					sb.Append( appInfo.ProductName ).Append( "," + appInfo.ProductVersion );
					sb.Append( "\t" );
					sb.Append( this.app.Name ).Append( "," + appInfo.FileVersion );
					sb.Append( "\t" );
					// Triage holds tab-separated "product,version", "app,fileversion",
					// "module,fileversion" and the module offset, and it is also sent as a request
					// header.
					sb.Append( this.mod.Name ).Append( "," + modInfo.FileVersion + "\t" + this.modOffset.ToString() );

					// save it
					this.triage = sb.ToString();

					// and then write that into the package
					zs.PutNextEntry( new ZipEntry( "ReportTriage.txt" ) );
					sw.Write( this.triage );
					sw.Flush();

					progress++;
					if ( this.OnProgress != null ) {
						this.OnProgress( this );
					}

					// add user comments if they provided them
					if ( this.comments != null && this.comments.Trim().Length > 0 ) {
						zs.PutNextEntry( new ZipEntry( "Comments.txt" ) );
						sw.Write( this.comments );
						sw.Flush();
					}

					// gather some info about the machine and important stats
					string machineDump = this.BuildMachineInfo();
					if ( !string.IsNullOrEmpty( machineDump ) ) {
						zs.PutNextEntry( new ZipEntry( "Machine.txt" ) );
						sw.Write( machineDump );
						sw.Flush();
					}

					this.progress++;
					if ( this.OnProgress != null ) {
						this.OnProgress( this );
					}

					// iterate through the list of otherfiles passed in from the app
					int incr = ( 25 - this.progress ) / Math.Max( 1, this.files.Length );
					foreach ( FileInfo fi in files ) {
						if ( fi.Exists ) {
							zs.PutNextEntry( new ZipEntry( fi.Name ) );
							byte[] fileBuffer = new byte[fi.Length];
							using ( FileStream fs = fi.OpenRead() ) {
								// a single read may return fewer bytes than asked for,
								// so keep reading until we have them all
								int ix = 0;
								while ( ix < fi.Length ) {
									ix += fs.Read( fileBuffer, ix, (int)fi.Length - ix );
								}

							}

							// write the entire buffer of bytes into the zip stream
							zs.Write( fileBuffer, 0, (int)fi.Length );
							zs.Flush();

						}

						this.progress += incr;
						if ( this.OnProgress != null ) {
							this.OnProgress( this );
						}
					}

					// seal the package
					zs.Finish();
					zs.Close();

					// Packaging always ends at 33, whatever the per-file steps added up to.
					this.progress = 33;
					if ( this.OnProgress != null ) {
						this.OnProgress( this );
					}

					this.packaged = true;
				}
			}

			return this.packaged;
		}

		private string BuildMachineInfo() {
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat( "App Path: {0}\n", this.app.FullName );
			sb.AppendFormat( "OS Version: {0}\n", Environment.OSVersion.VersionString );
			sb.AppendFormat( "CLR Version: {0}\n", Environment.Version.ToString() );
			sb.AppendFormat( "Processor Count: {0}\n", Environment.ProcessorCount.ToString() );
			sb.AppendFormat( "Crash Time: {0}\n", DateTime.Now.ToUniversalTime().ToString() );
			sb.AppendFormat( "Machine Name: {0}\n", Environment.MachineName );
			sb.AppendFormat( "User Name: {0}\n", Environment.UserName );
			sb.AppendFormat( "Monitor Count: {0}\n", System.Windows.Forms.SystemInformation.MonitorCount.ToString() );
			sb.AppendFormat( "Primary Monitor Size: {0},{1}\n",
				System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Width.ToString(),
				System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height.ToString() );
			sb.AppendFormat( "Boot Mode: {0}\n", System.Windows.Forms.SystemInformation.BootMode.ToString() );
			sb.AppendFormat( "Prefer Keyboard: {0}\n", System.Windows.Forms.SystemInformation.IsKeyboardPreferred.ToString() );
			sb.AppendFormat( "Using Pen Windows: {0}\n", System.Windows.Forms.SystemInformation.PenWindows.ToString() );

			return sb.ToString();
		}


		/// <summary>
		/// Posts the packaged report to the reporting endpoint and reads back the tracking data.
		/// </summary>
		/// <returns></returns>
		private bool MakeRequest() {
			// Returns false without sending when BuildReport has not finished.
			if ( !this.packaged ) {
				// don't try to send it until we packaged it
				return false;
			}

			progressMessage = "Sending Report";
			progress++;
			if ( this.OnProgress != null ) {
				this.OnProgress( this );
			}

			byte[] message = this.package.ToArray();

			HttpWebRequest wr = (HttpWebRequest)HttpWebRequest.Create( Settings.Default.EndpointURI );
			wr.Method = "POST";
			wr.Timeout = 5000;
			wr.Headers["cer-app-key"] = this.appKey.ToString();
			wr.Headers["cer-report-id"] = this.id.ToString();
			wr.Headers["cer-report-triage"] = this.triage;
			wr.Headers["foo"] = "foo";

			// ContentLength has to be set before GetRequestStream opens the body.
			wr.ContentLength = message.Length;
			Stream requestStream = wr.GetRequestStream();

			BinaryWriter bw = new BinaryWriter( requestStream );
			bw.Write( message, 0, message.Length );
			bw.Close();

			HttpWebResponse response = null;
			// While GetResponse blocks, this timer adds 2 to progress every 500 ms so the UI keeps
			// moving. With the 5000 ms timeout that is at most about ten ticks, or roughly 20
			// points.
			using ( Timer timer = new Timer( OnRequestTimer, null, 0, 500 ) ) {
				try {
					// make the request and wait for a response, or a timeout
					response = (HttpWebResponse)wr.GetResponse();
					this.sent = true;

				} catch {
					// swallow all exceptions, we don't want to prevent the user from finishing up
					// the job they were doing, if the crash happens while uploading the report, any
					// already shown errors or processes would be inhibited and the user possibly
					// would lose data.
				}

				// Stop the ticks before the timer is disposed, so no late tick adds to the progress
				// set below.
				timer.Change( Timeout.Infinite, Timeout.Infinite );
			}

			// This is true only when GetResponse returned without throwing, so response is not
			// null inside this block.
			if ( this.sent ) {
				progress = 75;
				if ( this.OnProgress != null ) {
					this.OnProgress( this );
				}

				// read the response data, etc.
				string url = response.Headers["cer-report-url"];
				if ( url != null ) {
					this.followUpURL = new Uri( url );
				}

				string trackingId = response.Headers["cer-report-id"];
				if ( trackingId != null ) {
					int.TryParse( trackingId, out this.trackingId );
				}

				string reportId = response.Headers["cer-report-guid"];
				if ( reportId != null ) {
					Guid rid = new Guid( reportId );
					// When the server sends cer-report-guid, the report counts as sent only if
					// cer-report-id was also present and not empty.
					this.sent = trackingId != null && trackingId.Length > 0;
				}

				// release the connection, or later requests to the same host wait for it
				response.Close();
			}


			return this.sent;
		}

		/// <summary>
		/// archives an unsent package and finishes the progress reporting
		/// </summary>
		public bool CleanUp() {
			// Only a report that was built, not sent and not yet saved goes to the unsent folder.
			if ( this.packaged && !this.sent && !this.archived ) {
				this.progressMessage = "Cleaning Up Report Files";
				this.progress += 5;
				if ( this.OnProgress != null ) {
					this.OnProgress( this );
				}

				FileStream fs = File.Create( UnsentPackageFilePathName() );
				byte[] outBuffer = package.ToArray();
				fs.Write( outBuffer, 0, outBuffer.Length );
				fs.Close();

				this.archived = true;
			}

			// step the progress once for each included file
			foreach ( FileInfo fi in files ) {
				this.progress += 3;
				if ( this.OnProgress != null ) {
					this.OnProgress( this );
				}
			}

			this.progressMessage = "Done";
			this.progress = 100;

			if ( this.OnProgress != null ) {
				this.OnProgress( this );
			}

			return true;
		}

		/// <summary>
		/// Helper method to open the follow up page for a sent report in a new process
		/// </summary>
		public void FollowUp() {
			if ( this.sent ) {
				if ( this.followUpURL != null && this.followUpURL.ToString() != string.Empty ) {
					// Only absolute http or https addresses are opened. Anything else is ignored.
					if ( !this.followUpURL.IsAbsoluteUri ||
						( this.followUpURL.Scheme != Uri.UriSchemeHttp && this.followUpURL.Scheme != Uri.UriSchemeHttps ) ) {
						// only web pages are opened as follow ups
						return;
					}
					Process.Start( this.followUpURL.AbsoluteUri );
				}
			}
		}

		/// <summary>
		/// builds the error report archive, attempts to post and then cleans up after itself.
		/// </summary>
		/// <returns></returns>
		public bool SendReport() {
			// build it
			this.BuildReport();

			// post it
			this.MakeRequest();

			// toss it
			this.CleanUp();

			if ( this.OnComplete != null ) {
				this.OnComplete( this );
			}

			return true;
		}

		void OnRequestTimer( object state ) {
			Interlocked.Add( ref this.progress, 2 );

		}

	}
}
