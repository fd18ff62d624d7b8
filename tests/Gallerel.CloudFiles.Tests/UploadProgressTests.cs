/*
 * Checks UploadProgress through its public members, plus its private _callbackPending field read
 * by reflection for waiting. Each test builds a progress for a 1000-byte upload, reports byte
 * counts with OnProgress, and compares the recorded notices with expected (bytes, complete) pairs.
 * Notices run off the caller's thread, so _report waits until none is pending before returning.
 * Without that wait, later reports could race the handler and the recorded order would not be
 * fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Gallerel.CloudFiles.Tests
{
	///<summary>
	/// Tests of UploadProgress: tracking an upload, throttled progress notices and the completion notice.
	///</summary>
	public class UploadProgressTests
	{
		private class Connection : IConnection
		{
		}
		
		private static readonly TimeSpan Timeout = TimeSpan.FromMinutes( 1 );
		/// <summary>
		/// Looked up once for all tests; if the field were renamed, GetField would return null and
		/// _awaitNotices would throw.
		/// </summary>
		private static readonly FieldInfo _callbackPending =
			typeof( UploadProgress ).GetField( "_callbackPending", BindingFlags.NonPublic | BindingFlags.Instance );
		
		private readonly IConnection _connection = new Connection();
		/// <summary>
		/// Handlers add to this list from other threads, so every read and write takes its lock.
		/// </summary>
		private readonly List<(object Sender, UploadProgress Progress, ulong Bytes, bool Complete)> _seen =
			new List<(object Sender, UploadProgress Progress, ulong Bytes, bool Complete)>();
		
		private void _record( object sender, UploadProgress e )
		{
			lock( _seen )
			{
				// Snapshots the count and completion at call time, because the same e object keeps
				// changing across notices.
				_seen.Add( ( sender, e, e.BytesTransferred, e.IsComplete ) );
			}
		}
		
		private (ulong Bytes, bool Complete)[] _noticesSeen()
		{
			lock( _seen )
			{
				return _seen.Select( s => ( s.Bytes, s.Complete ) ).ToArray();
			}
		}
		
		///<summary>
		/// Waits until every notice queued so far has been seen: a queued notice keeps _callbackPending
		/// set until its handler has returned.
		///</summary>
		private static void _awaitNotices( UploadProgress progress )
		{
			// Fails after a minute instead of hanging if a notice never finishes.
			Assert.True( SpinWait.SpinUntil( () => !(bool)_callbackPending.GetValue( progress ), Timeout ) );
		}
		
		private static void _report( UploadProgress progress, int bytesTx )
		{
			progress.OnProgress( bytesTx );
			_awaitNotices( progress );
		}
		
		[Fact]
		public void Tracking_AddsUpClampsAtUploadSizeAndCompletes()
		{
			var progress = new UploadProgress( 1000, _connection, null, null );
			ulong sent;
			progress.OnProgress( 300 );
			progress.OnProgress( 200 );
			Assert.Equal( 500UL, progress.GetProgress( out sent ) );
			Assert.Equal( 500UL, sent );
			Assert.False( progress.IsComplete );
			
			// 500 + 900 would give 1400; the asserts expect the count to stop at 1000 with 0
			// remaining.
			progress.OnProgress( 900 );
			Assert.Equal( 0UL, progress.GetProgress( out sent ) );
			Assert.Equal( 1000UL, sent );
			Assert.True( progress.IsComplete );
		}
		
		[Fact]
		public void Tracking_NegativeCountThrowsOverflowAndKeepsTheCount()
		{
			var progress = new UploadProgress( 1000, _connection, null, null );
			progress.OnProgress( 100 );
			// -1 cannot become an unsigned count; the throw must leave the earlier 100 bytes as
			// they were.
			Assert.Throws<OverflowException>( () => progress.OnProgress( -1 ) );
			Assert.Equal( 100UL, progress.BytesTransferred );
		}
		
		[Fact]
		public void Notice_GivesTheConnectionAsSenderAndTheProgressWithItsContext()
		{
			var progress = new UploadProgress( 1000, _connection, _record, "context" );
			_report( progress, 10 );
			var notice = Assert.Single( _seen );
			Assert.Same( _connection, notice.Sender );
			Assert.Same( progress, notice.Progress );
			Assert.Equal( "context", notice.Progress.Context );
			Assert.Equal( 10UL, notice.Bytes );
		}
		
		[Fact]
		public void Notice_ThrowingHandler_LetsLaterNoticesThrough()
		{
			var progress = new UploadProgress( 1000, _connection, ( sender, e ) => {
				_record( sender, e );
				throw new InvalidOperationException();
			}, null );
			_report( progress, 10 );
			_report( progress, 990 );
			// The handler throws both times, yet the second notice is still expected.
			Assert.Equal( new[] { ( 10UL, false ), ( 1000UL, true ) }, _noticesSeen() );
		}
		
		[Fact]
		public void MinBytesTxDeltaFreq_HoldsNoticesUntilThatManyBytesHaveCome()
		{
			var progress = new UploadProgress( 1000, _connection, _record, null );
			progress.MinBytesTxDeltaFreq = 100;
			_report( progress, 60 );
			_report( progress, 40 );
			_report( progress, 99 );
			_report( progress, 1 );
			// Running totals are 60 (60 since the last notice, held), 100 (sent), 199 (99 since,
			// held) and 200 (sent).
			Assert.Equal( new[] { ( 100UL, false ), ( 200UL, false ) }, _noticesSeen() );
		}
		
		[Fact]
		public void MaxCallbackFreq_WithinTheWindowOnlyMaxBytesTxDeltaFreqLetsANoticeThrough()
		{
			var progress = new UploadProgress( 1000, _connection, _record, null );
			progress.MaxCallbackFreq = TimeSpan.FromHours( 1 );
			progress.MaxBytesTxDeltaFreq = 100;
			// The first notice is never held back by the window.
			_report( progress, 10 );
			_report( progress, 50 );
			_report( progress, 50 );
			progress.MaxBytesTxDeltaFreq = 0;
			_report( progress, 500 );
			// Once the window has passed, only MinBytesTxDeltaFreq (0 here) applies.
			progress.MaxCallbackFreq = TimeSpan.Zero;
			_report( progress, 1 );
			// Traced: 10 is the first and is sent; 60 is 50 past it, under 100, and held; 110 is
			// 100 past it and sent. Once the limit is 0, 610 is held inside the window. 611 comes
			// after the window is cleared and is sent.
			Assert.Equal( new[] { ( 10UL, false ), ( 110UL, false ), ( 611UL, false ) }, _noticesSeen() );
		}
		
		[Fact]
		public void Completion_IsNeverThrottledAndSentOnce()
		{
			var progress = new UploadProgress( 1000, _connection, _record, null );
			progress.MinBytesTxDeltaFreq = 10000;
			_report( progress, 10 );
			_report( progress, 990 );
			Assert.Equal( new[] { ( 1000UL, true ) }, _noticesSeen() );
			// Nothing holds back what comes after completion, except that it has been sent.
			progress.MinBytesTxDeltaFreq = 0;
			_report( progress, 5 );
			// Past completion, only the fact that it was already sent keeps the 1005 total from
			// being noticed.
			Assert.Equal( new[] { ( 1000UL, true ) }, _noticesSeen() );
		}
		
		[Fact]
		public void Completion_ArrivingWhileANoticeRuns_IsDeliveredRightAfterIt()
		{
			var entered = new ManualResetEventSlim();
			var gate = new ManualResetEventSlim();
			var progress = new UploadProgress( 1000, _connection, ( sender, e ) => {
				_record( sender, e );
				// The completion, given right after the running notice, throws, and that too is let go.
				if( e.IsComplete )
					throw new InvalidOperationException();
				entered.Set();
				gate.Wait();
			}, null );
			progress.OnProgress( 10 );
			Assert.True( entered.Wait( Timeout ) );
			// Called while the first handler is blocked on gate, so the completion has to queue
			// behind it.
			progress.OnProgress( 990 );
			// The notice still runs, so the completion waits for it.
			Assert.Equal( new[] { ( 10UL, false ) }, _noticesSeen() );
			// Releasing the handler lets the queued completion run.
			gate.Set();
			_awaitNotices( progress );
			Assert.Equal( new[] { ( 10UL, false ), ( 1000UL, true ) }, _noticesSeen() );
		}
	}
}
