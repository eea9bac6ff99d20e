/*
 * Tests ErrorReport end to end inside a temporary folder. Each test makes reports through
 * NewReport, which records them so Dispose can call CleanUp on each before deleting the folder.
 * Some tests start a ReportServer that stores received packages as numbered zips under "received".
 * The constructor points XDG_CONFIG_HOME at the folder and writes a.log there, so attachments and
 * kept packages stay inside it. Entries and WriteZip read and write packages with SharpZipLib, and
 * KeptReport turns a built, unsent report into one package on disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using CrashCatcher.Stubs;
using Xunit;

namespace CrashCatcher.Tests {
	// One class, so that the tests sharing the endpoint's port and the application data folder
	// never run at the same time.
	public class ErrorReportTests : IDisposable {
		const string Endpoint = "http://localhost:8080/";	// the default of Settings.EndpointURI
		/// <summary>
		/// A new random folder for every test, since xUnit makes a new instance of the class per
		/// test.
		/// </summary>
		string root = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
		List<ErrorReport> reports = new List<ErrorReport>();
		ReportServer server;

		public ErrorReportTests() {
			// under Mono the application data folder is $XDG_CONFIG_HOME
			Directory.CreateDirectory( this.root );
			// Set before any report exists, so whatever a report keeps under the application data
			// folder lands in this test's folder.
			Environment.SetEnvironmentVariable( "XDG_CONFIG_HOME", this.root );
			File.WriteAllText( Path.Combine( this.root, "a.log" ), "first log line" );
		}

		public void Dispose() {
			// Only tests that called StartServer have a server to stop.
			if ( this.server != null ) {
				this.server.Stop();
			}
			// clean up here, so no finalizer keeps a report in another test's folder
			foreach ( ErrorReport r in this.reports ) {
				r.CleanUp();
			}
			// The recursive delete also removes received packages, kept reports and zips written
			// by WriteZip.
			Directory.Delete( this.root, true );
		}

		ErrorReport NewReport( string comments, params string[] files ) {
			ErrorReport r = new ErrorReport();
			r.app = new FileInfo( typeof( ErrorReportTests ).Assembly.Location );
			r.mod = new FileInfo( typeof( ErrorReport ).Assembly.Location );
			r.appKey = Guid.NewGuid();
			// The triage test expects this value back, in decimal, as the fourth tab-separated
			// field.
			r.modOffset = 4660;
			r.comments = comments;
			// Names are resolved against the root; a name with no file there, such as missing.txt,
			// still gives a FileInfo, and the package is expected to leave it out.
			r.files = files.Select( f => new FileInfo( Path.Combine( this.root, f ) ) ).ToArray();
			// Recorded for Dispose; DropBuiltReport takes its report back out so nothing keeps it
			// reachable.
			this.reports.Add( r );
			return r;
		}

		static Dictionary<string, string> Entries( byte[] zip ) {
			Dictionary<string, string> entries = new Dictionary<string, string>();
			using ( ZipFile zf = new ZipFile( new MemoryStream( zip ) ) ) {
				foreach ( ZipEntry ze in zf ) {
					// Each entry is read whole as text and keyed by its name inside the zip.
					entries[ze.Name] = new StreamReader( zf.GetInputStream( ze ) ).ReadToEnd();
				}
			}
			return entries;
		}

		string ReceivedPath( int n ) {
			// The server is expected to number received packages from 1, so a test's first sent
			// report is 1.zip.
			return Path.Combine( this.root, "received", n + ".zip" );
		}

		void StartServer() {
			this.server = new ReportServer( Endpoint, Path.Combine( this.root, "received" ) );
			this.server.Start();
		}

		// a report built and kept by CleanUp, with nothing sent
		FileInfo KeptReport( ErrorReport r ) {
			// CleanUp after a build with no send is what writes the package, and Single fails
			// unless exactly one package is kept.
			r.BuildReport();
			r.CleanUp();
			return r.GetUnsentPackages().Single();
		}

		[Fact]
		public void BuildReportPackagesEntriesTriageAndProgress() {
			ErrorReport r = NewReport( "it broke", "a.log", "missing.txt" );
			List<string> steps = new List<string>();
			r.OnProgress += p => steps.Add( p.progress + " " + p.progressMessage );

			Assert.True( r.BuildReport() );

			Dictionary<string, string> entries = Entries( r.package.ToArray() );
			// missing.txt is absent because it does not exist under the root.
			Assert.Equal( new[] { "AppKey.txt", "ReportID.txt", "ReportTriage.txt", "Comments.txt", "Machine.txt", "a.log" }, entries.Keys );
			Assert.Equal( r.appKey.ToString(), entries["AppKey.txt"] );
			Assert.Equal( r.id.ToString(), entries["ReportID.txt"] );
			Assert.Equal( "it broke", entries["Comments.txt"] );
			Assert.Equal( "first log line", entries["a.log"] );
			Assert.Equal( r.triage, entries["ReportTriage.txt"] );
			// Field 0 is not checked; fields 1 and 2 begin with the file names of app and mod
			// followed by a comma.
			string[] triage = r.triage.Split( '\t' );
			Assert.Equal( 4, triage.Length );
			Assert.StartsWith( "CrashCatcher.Tests.dll,", triage[1] );
			Assert.StartsWith( "CrashCatcher.dll,", triage[2] );
			Assert.Equal( "4660", triage[3] );
			// The last progress step is expected at 33 percent with the packaging message.
			Assert.Equal( "33 Packaging Report Contents", steps.Last() );

			// a second call returns at once
			int count = steps.Count;
			Assert.True( r.BuildReport() );
			Assert.Equal( count, steps.Count );
		}

		[Fact]
		public void BuildReportLeavesOutBlankComments() {
			// Only spaces and a tab, so the comments count as blank.
			ErrorReport r = NewReport( " \t " );
			r.BuildReport();
			Assert.DoesNotContain( "Comments.txt", Entries( r.package.ToArray() ).Keys );
		}

		[Fact]
		public void CleanUpKeepsAnUnsentReportOnceNamedFromTheFirstFile() {
			ErrorReport r = NewReport( null, "a.log" );
			Assert.Empty( r.GetUnsentPackages() );
			// The kept package takes its name from the first file's last write time, so that time
			// is fixed here; Refresh makes the FileInfo read it again.
			File.SetLastWriteTime( r.files[0].FullName, new DateTime( 2020, 1, 2, 3, 4, 5 ) );
			r.files[0].Refresh();

			FileInfo kept = KeptReport( r );
			// The time is written as year-month-day, then hours, minutes and seconds joined by
			// dots.
			Assert.Equal( "2020-01-02 03.04.05.zip", kept.Name );
			Assert.Equal( r.package.ToArray(), File.ReadAllBytes( kept.FullName ) );

			// written once
			kept.Delete();
			r.CleanUp();
			Assert.Empty( r.GetUnsentPackages() );

			// a report that nothing holds is kept by the finalizer, with no progress callbacks on
			// its thread, beside a kept report of the same name
			kept = KeptReport( NewReport( null, "a.log" ) );
			byte[] bytes = File.ReadAllBytes( kept.FullName );
			List<int> steps = new List<int>();
			// Building the report in a separate, non-inlined method leaves no local here that
			// holds it, so the collection below can finalize it.
			DropBuiltReport( steps );
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Equal( 2, r.GetUnsentPackages().Length );
			// The finalized report has the same name, so unchanged bytes show it was kept beside
			// this file rather than over it.
			Assert.Equal( bytes, File.ReadAllBytes( kept.FullName ) );
			Assert.Empty( steps );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		void DropBuiltReport( List<int> steps ) {
			ErrorReport r = NewReport( null, "a.log" );
			this.reports.Remove( r );
			r.BuildReport();
			// Subscribed after the build, so any entry in steps could only come from the
			// finalizer.
			r.OnProgress += p => steps.Add( p.progress );
		}

		[Fact]
		public void FromPackageRestoresKeysAndWritesNoSecondCopy() {
			ErrorReport r = NewReport( null, "a.log" );
			FileInfo kept = KeptReport( r );

			ErrorReport loaded = ErrorReport.FromPackage( kept );
			Assert.Equal( r.appKey, loaded.appKey );
			Assert.Equal( r.id, loaded.id );

			kept.Delete();
			loaded.CleanUp();
			Assert.Empty( loaded.GetUnsentPackages() );
		}

		[Fact]
		public void FromPackageIgnoresMalformedAppKeyButNotMalformedReportID() {
			Guid id = Guid.NewGuid();
			FileInfo good = WriteZip( "good.zip", "not a key", id.ToString() );
			ErrorReport loaded = ErrorReport.FromPackage( good );
			// A malformed AppKey.txt falls back to Guid.Empty, while a malformed ReportID.txt
			// makes FromPackage throw FormatException.
			Assert.Equal( Guid.Empty, loaded.appKey );
			Assert.Equal( id, loaded.id );

			FileInfo bad = WriteZip( "bad.zip", Guid.NewGuid().ToString(), "not an id" );
			Assert.Throws<FormatException>( () => ErrorReport.FromPackage( bad ) );
		}

		FileInfo WriteZip( string name, string appKey, string reportId ) {
			string path = Path.Combine( this.root, name );
			using ( ZipOutputStream zs = new ZipOutputStream( File.Create( path ) ) ) {
				zs.PutNextEntry( new ZipEntry( "AppKey.txt" ) );
				// Writes appKey.Length bytes, which matches the encoded length only for
				// single-byte text such as these values.
				zs.Write( Encoding.UTF8.GetBytes( appKey ), 0, appKey.Length );
				zs.PutNextEntry( new ZipEntry( "ReportID.txt" ) );
				zs.Write( Encoding.UTF8.GetBytes( reportId ), 0, reportId.Length );
			}
			return new FileInfo( path );
		}

		[Fact]
		public void SendReportDeliversThePackageAndReadsTheAnswer() {
			StartServer();
			ErrorReport r = NewReport( "sent", "a.log" );
			bool completed = false;
			r.OnComplete += p => completed = true;
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			// Console output is captured because the server is expected to log each report it
			// receives there.
			Console.SetOut( log );
			try {
				Assert.True( r.SendReport() );
			} finally {
				Console.SetOut( console );
			}

			Assert.Equal( r.package.ToArray(), File.ReadAllBytes( ReceivedPath( 1 ) ) );
			Assert.Contains( string.Format( "report 1: app key {0}, report id {1}, triage {2}", r.appKey, r.id, r.triage ), log.ToString() );
			// trackingId and followUpURL come from the server's answer to the send.
			Assert.Equal( 1, r.trackingId );
			Assert.Equal( new Uri( Endpoint + "reports/1" ), r.followUpURL );
			Assert.True( completed );
			Assert.Equal( 100, r.progress );
			Assert.Equal( "Done", r.progressMessage );
			Assert.Empty( r.GetUnsentPackages() );
		}

		[Fact]
		public void SendReportWithNothingListeningThrowsAndCleanUpKeepsTheReport() {
			ErrorReport r = NewReport( null, "a.log" );
			// No server is listening, so the send fails, yet the built package is still kept by
			// the CleanUp that follows.
			Assert.Throws<WebException>( () => r.SendReport() );
			r.CleanUp();
			Assert.Equal( r.package.ToArray(), File.ReadAllBytes( r.GetUnsentPackages().Single().FullName ) );
		}

		[Fact]
		public void KeptReportIsSentAgainAsItIs() {
			FileInfo kept = KeptReport( NewReport( null, "a.log" ) );
			byte[] bytes = File.ReadAllBytes( kept.FullName );
			StartServer();

			ErrorReport loaded = ErrorReport.FromPackage( kept );
			loaded.SendReport();

			Assert.Equal( 1, loaded.trackingId );
			// A loaded report is sent unchanged: the received bytes equal the kept file.
			Assert.Equal( bytes, File.ReadAllBytes( ReceivedPath( 1 ) ) );
			// Sending does not remove the kept file, so exactly one unsent package remains.
			Assert.Single( loaded.GetUnsentPackages() );
		}

		[Fact]
		public void FollowUpOpensOnlyTheHttpPageOfASentReport() {
			ErrorReport r = NewReport( null );
			r.followUpURL = new Uri( Endpoint + "reports/1" );
			r.FollowUp();	// not sent: nothing opens

			StartServer();
			r.SendReport();
			// Mono can't open a URL through the shell: reaching Process.Start shows as Win32Exception
			Assert.Throws<Win32Exception>( () => r.FollowUp() );
			r.followUpURL = new Uri( "ftp://localhost/reports/1" );
			// An ftp URL is not opened, so this call returns without throwing.
			r.FollowUp();
		}
	}
}
