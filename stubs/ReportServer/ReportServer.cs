// A stand-in for the crash report server, not the real one: it keeps each posted report as
// <n>.zip in a folder and answers with the tracking headers that ErrorReport reads.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace CrashCatcher.Stubs {
	public class ReportServer {
		HttpListener listener = new HttpListener();
		string prefix;
		DirectoryInfo folder;

		public ReportServer( string prefix, string folder ) {
			this.prefix = prefix;
			this.folder = Directory.CreateDirectory( folder );
			this.listener.Prefixes.Add( prefix );
		}

		// usage: ReportServer.exe [prefix] [folder]
		static void Main( string[] args ) {
			ReportServer server = new ReportServer( args.Length > 0 ? args[0] : "http://localhost:8080/", args.Length > 1 ? args[1] : "received" );
			server.Start();
			Console.WriteLine( "listening at {0}, keeping reports in {1}", server.prefix, server.folder.FullName );
			Thread.Sleep( Timeout.Infinite );
		}

		public void Start() {
			this.listener.Start();
			new Thread( this.Serve ) { IsBackground = true }.Start();
		}

		public void Stop() {
			this.listener.Close();
		}

		void Serve() {
			while ( true ) {
				HttpListenerContext context;
				try {
					context = this.listener.GetContext();
				} catch ( Exception ) {
					// the listener was stopped
					return;
				}

				HttpListenerRequest request = context.Request;
				HttpListenerResponse response = context.Response;
				// the first free number names the report
				int n = 1;
				while ( File.Exists( Path.Combine( this.folder.FullName, n + ".zip" ) ) ) {
					n++;
				}
				using ( FileStream fs = File.Create( Path.Combine( this.folder.FullName, n + ".zip" ) ) ) {
					request.InputStream.CopyTo( fs );
				}
				Console.WriteLine( "report {0}: app key {1}, report id {2}, triage {3}", n,
					request.Headers["cer-app-key"], request.Headers["cer-report-id"], request.Headers["cer-report-triage"] );

				response.Headers["cer-report-id"] = n.ToString();
				response.Headers["cer-report-guid"] = request.Headers["cer-report-id"];
				response.Headers["cer-report-url"] = this.prefix + "reports/" + n;
				response.Close();
			}
		}
	}
}
