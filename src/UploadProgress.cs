using System;

namespace Gallerel.CloudFiles
{
	/// <summary>
	/// Provides callback functionality for notifying a caller
	/// of the amount of bytes that been uploaded to Cloud Files.
	/// </summary>
	public class UploadProgress : EventArgs
	{
		private EventHandler<UploadProgress> _callback;
		private object _syncLock;
		
		private ulong _prevCallbackTxPos;
		private DateTime _lastCallbackTime;
		private bool _callbackPending;
		private bool _completionNotificationSent; 
		
		///<summary>
		/// Creates an UploadProgress instance to track progress of an upload
		/// to Cloud Files using the provided connection, filesize and delegate
		/// and sets the context for the progress instance.
		/// The delegate is invoked whenever new data is available, subject to
		/// certain frequency criteria. Consult the related properties for more
		/// information on how to adjust this criteria.
		///</summary>
		public UploadProgress( ulong filesize, IConnection connection, EventHandler<UploadProgress> callback, object context )
		{
			_syncLock = new object();
			_callback = callback;
			_prevCallbackTxPos = 0;
			_lastCallbackTime = DateTime.MinValue;
			_callbackPending = false;
			_completionNotificationSent = false;
			
			Connection = connection;
			Context = context;
			UploadSize = filesize;
			IsComplete = false;
		}
		
		///<summary>
		/// Invoked internally to notify the progress instance and any users of the
		/// number of bytes transferred. This function will simply accumulate data
		/// and fire the callback if necessary, depending on the supplied frequency
		/// criteria. It is safe to invoke concurrently from one or more threads.
		/// </summary>
		internal void OnProgress(int bytesTx)
		{
			bool newlyComplete = false;
			
			lock( _syncLock )
			{
				// The checked sum throws OverflowException rather than wrapping past
				// ulong.MaxValue. Reaching or passing UploadSize clamps the count, so
				// BytesTransferred never exceeds UploadSize.
				if( checked(((ulong)bytesTx) + BytesTransferred) >= UploadSize )
				{
					BytesTransferred = UploadSize;
					// Only the first call that crosses UploadSize counts as newly complete.
					newlyComplete = !IsComplete;
					IsComplete = true;
				}
				else
				{
					BytesTransferred = checked( BytesTransferred + ( (ulong)bytesTx ) );
				}
				
				// The decision is made inside the lock, but the callback runs outside it, so a
				// slow handler cannot block uploading threads.
				if( !_shouldTriggerCallback( newlyComplete ) )
					return;
			}
			
			if( _callback != null )
			{
				// The pending flag is cleared only in the finally block. Because of this, a
				// throwing callback still lets later notifications through. The exception is not
				// rethrown: unhandled on the pool thread, it would end the process.
				System.Threading.ThreadPool.QueueUserWorkItem( ( f => {
					_onCallbackStarted();
					bool callbackCausedException = false;
					try {
						_callback( Connection, this );
					} catch( Exception ) {
						callbackCausedException = true;
					} finally {
						_onCallbackCompleted(callbackCausedException);
					}
				} ) );
			}
		}
		
		///<summary>
		/// Returns an approximation of the amount of data remaining to be transferred.
		/// The total amount transferred is returned in the output parameter.
		/// </summary>
		public ulong GetProgress( out ulong bytesTransferred )
		{
			ulong progress = 0;
			
			lock( _syncLock )
			{
				// The value is clamped to zero instead of subtracting, which keeps the unsigned
				// result from wrapping.
				progress =
					( UploadSize <= BytesTransferred ) ?
						0 : checked( UploadSize - BytesTransferred );
				bytesTransferred = BytesTransferred;
			}
			
			return progress;
		}
		
		///<summary>
		/// If set to a non-null value, specifies the
		/// minimum amount of time (as a TimeSpan) that should
		/// elapse before another progress callback is invoked.
		/// 
		/// In general, if the upload is complete, progress callback
		/// will always be triggered.
		/// 
		/// If the callback has never been invoked yet, it will always be invoked.
		/// 
		/// While MaxCallbackFreq has not yet elapsed since the previous callback,
		/// the callback is only invoked if MaxBytesTxDeltaFreq is non-null AND
		/// greater than zero, and at least MaxBytesTxDeltaFreq bytes have been
		/// transferred since the previous callback.
		///
		/// Once MaxCallbackFreq has elapsed, the callback will be invoked
		/// subject only to the MinBytesTxDeltaFreq property.
		/// </summary>
		public TimeSpan? MaxCallbackFreq
		{
			get;
			set;
		}
		
		///<summary>
		/// When used in conjunction with MaxCallbackFreq, this property specifies
		/// the approximate number of bytes that must be transferred since the previous
		/// call to the callback, before the callback is invoked again.
		/// If null or if less than or equal to zero, this property has no effect.
		/// If greater than zero, it elaborates on the criteria outlined on the
		/// MaxCallbackFreq property.
		/// </summary>
		public int? MaxBytesTxDeltaFreq
		{
			get;
			set;
		}
		
		///<summary>
		/// Allows fine-tuning of Callback Rate.
		/// 
		/// If greater than zero, the callback will not be invoked unless at least
		/// this amount of data has been transmitted since the previous callback.
		/// This applies when MaxCallbackFreq is null, and when MaxCallbackFreq
		/// has elapsed since the previous callback.
		/// </summary>
		public int MinBytesTxDeltaFreq
		{
			get; set;
		}

		/// <summary>
		/// Gets the context associated with this upload progress instance.
		/// </summary>
		public object Context
		{
			get; private set;
		}

		/// <summary>
		/// Gets the connection being used with the upload.
		/// </summary>
		public IConnection Connection
		{
			get; private set;
		}

		/// <summary>
		/// Gets the total upload size, in bytes.
		/// </summary>
		public ulong UploadSize
		{
			get; private set;
		}

		/// <summary>
		/// Gets the current number of bytes that have been transferred.
		/// </summary>
		public ulong BytesTransferred
		{
			get; private set;
		}

		/// <summary>
		/// Gets whether or not the upload is complete.
		/// </summary>
		public bool IsComplete
		{
			get; private set;
		}

		/// <summary>
		/// Decides under the lock whether to queue a callback, and reserves it by setting
		/// _callbackPending. At most one callback is outstanding at a time, and nothing fires after
		/// the completion notice.
		/// </summary>
		private bool _shouldTriggerCallback(bool setComplete)
		{
			// While a callback is pending, progress is only accumulated. A completion that arrives
			// during that time is reported from _onCallbackCompleted instead.
			if( _callbackPending || _completionNotificationSent )
				return false;
			
			// Completion bypasses the time and byte thresholds, so the final notice is never
			// throttled.
			if( setComplete )
			{
				_prevCallbackTxPos = BytesTransferred;
				_callbackPending = true;
				return true;
			}
			
			if( MaxCallbackFreq != null )
			{
				// _lastCallbackTime starts at DateTime.MinValue, so the first callback is never
				// held back by the time window.
				if( _lastCallbackTime.Add(MaxCallbackFreq.Value ) > DateTime.UtcNow  )
				{
					if( MaxBytesTxDeltaFreq.HasValue && MaxBytesTxDeltaFreq.Value > 0 )
					{
						// This guard keeps the unsigned subtraction below from wrapping when no
						// new bytes have arrived.
						if( BytesTransferred <= _prevCallbackTxPos )
							return false;
						
						// For example, with _prevCallbackTxPos = 1000 and a delta of 4096, the
						// callback fires once BytesTransferred reaches 5096.
						if( ( BytesTransferred - _prevCallbackTxPos ) >= ((ulong)MaxBytesTxDeltaFreq.Value) )
						{
							_prevCallbackTxPos = BytesTransferred;
							_callbackPending = true;
							return true;
						}
					}
					
					return false;
				}
			}
			
			if( MinBytesTxDeltaFreq > 0 )
			{
				if( BytesTransferred <= _prevCallbackTxPos )
					return false;
				if( (BytesTransferred - _prevCallbackTxPos) < ((ulong)MinBytesTxDeltaFreq) )
					return false;
			}
			_callbackPending = true;
			return true;
		}
		private void _onCallbackStarted()
		{
			lock( _syncLock )
			{
				_lastCallbackTime = DateTime.UtcNow;
				// The position is recorded when the callback starts, so byte deltas are measured
				// from what the handler actually saw.
				_prevCallbackTxPos = BytesTransferred;
				
				if( IsComplete )
				{
					_completionNotificationSent = true;
				}
			}
		}
		
		private void _onCallbackCompleted(bool callbackCausedException)
		{
			lock( _syncLock )
			{
				// Completion was reached while this callback was running. It is reported here,
				// synchronously and under the lock, unless the previous invocation threw. Either
				// way it is marked as sent so it is never repeated. An exception from it is not let
				// out of this pool thread, which it would end.
				if( IsComplete && !_completionNotificationSent )
				{
					if( !callbackCausedException )
					{
						try {
							_callback( Connection, this );
						} catch( Exception ) {
						}
					}
					_completionNotificationSent = true;
					_callbackPending = false;
				}
				else
				{
					_callbackPending = false;
				}
			}
		}
	}
}
