using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace CrashCatcher.Example {
	// the host program's part: send the kept reports again, then report a crash
	// usage: CrashCatcher.Example.exe "<comments>" [file ...]
	class Program {
		static void Main( string[] args ) {
			// first try the reports that could not be sent before
			foreach ( FileInfo kept in new ErrorReport().GetUnsentPackages() ) {
				ErrorReport old = ErrorReport.FromPackage( kept );
				Console.WriteLine( "sending kept report {0}", kept.Name );
				if ( Send( old ) && old.trackingId != 0 ) {
					kept.Delete();
				}
			}

			ErrorReport r = new ErrorReport();
			r.app = new FileInfo( Assembly.GetEntryAssembly().Location );
			r.mod = new FileInfo( typeof( ErrorReport ).Assembly.Location );
			r.files = args.Skip( 1 ).Select( f => new FileInfo( f ) ).ToArray();
			r.comments = args.Length > 0 ? args[0] : null;
			r.appKey = new Guid( "5d1e6a2c-3b7f-4c18-9a0e-2f6b8d4c7a91" );
			r.OnProgress += p => Console.WriteLine( "{0,3} {1}", p.progress, p.progressMessage );
			r.OnComplete += p => Console.WriteLine( "complete" );
			Send( r );
		}

		static bool Send( ErrorReport r ) {
			try {
				r.SendReport();
			} catch ( WebException e ) {
				// nothing listens at the endpoint: keep the report among the unsent ones
				Console.WriteLine( e.Message );
				r.CleanUp();
				Console.WriteLine( "kept among the unsent reports" );
				return false;
			}
			Console.WriteLine( "tracking id {0}, follow-up {1}", r.trackingId, r.followUpURL );
			return true;
		}
	}
}
