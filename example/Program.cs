using System;
using System.IO;
using System.Threading;

namespace Gallerel.CloudFiles.Example
{
	///<summary>
	/// Sends a file as an upload would, 4 KiB at a time, and prints the progress notices that
	/// UploadProgress gives back. Run as: dotnet run --project example -- FILE
	///</summary>
	public static class Program
	{
		///<summary>
		/// The caller's own connection: the library only hands it back as the notices' sender.
		///</summary>
		private class Connection : IConnection
		{
		}
		
		public static int Main( string[] args )
		{
			var complete = new ManualResetEventSlim();
			using( var file = File.OpenRead( args[0] ) )
			{
				var progress = new UploadProgress( (ulong)file.Length, new Connection(), ( sender, e ) => {
					// Read once, before the bytes, so that the line and the end agree.
					bool isComplete = e.IsComplete;
					ulong sent;
					ulong remaining = e.GetProgress( out sent );
					Console.WriteLine( "{0}: {1} of {2} bytes sent, {3} remaining{4}",
						e.Context, sent, e.UploadSize, remaining, isComplete ? ", upload complete" : "" );
					if( isComplete )
						complete.Set();
				}, args[0] );
				progress.MinBytesTxDeltaFreq = 64 * 1024;
				
				var buffer = new byte[4096];
				int read;
				do
				{
					// The final read of 0 bytes is reported too, so an empty file completes.
					read = file.Read( buffer, 0, buffer.Length );
					progress.OnProgress( read );
				} while( read > 0 );
			}
			complete.Wait();
			return 0;
		}
	}
}
