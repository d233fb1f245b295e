/*
 * Base class that connects a module to the shared Skyline gateway. It creates a trace logger named
 * after the module, registers handlers for work and instance message types, and passes publish
 * calls straight to the gateway. A handler registered with newThread true is kept in a dictionary
 * keyed by its message type's name. The gateway is instead given a shared dispatcher that looks
 * that handler up by the incoming MessageName and runs it on a thread-pool thread. Every pooled
 * callback, including the spawned ones, runs inside a ThreadTracker scope, and Shutdown hands its
 * timeout to that tracker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.Skyline.AkkaUtilities.Interfaces;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.ServiceManager.Actors;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
	public class MessageManagerBase : IDisposable
	{
		private readonly ISkylineGateway _skylineGateway;
		private readonly ThreadTracker _threadTracker;
		/// <summary>
		/// Set by Shutdown. Delayed spawns wait on this event instead of sleeping, so a shutdown
		/// ends their delay early.
		/// </summary>
		private readonly ManualResetEventSlim _shutdownEvent;
		/// <summary>
		/// Maps typeof(T).Name, not the full name, to the handler for work messages dispatched on
		/// pool threads. Guarded by locking the dictionary itself.
		/// </summary>
		private readonly Dictionary<string, Action<GenericMessage>> _workQueueCallbacks;
		private readonly Dictionary<string, Action<GenericMessage>> _instanceQueueCallbacks;
		private bool _disposed;

		protected ITraceLogger TraceLogger { get; private set; }
		protected TracePoint TraceInfo { get; private set; }

		/// <summary>
		/// Uses the process-wide gateway instance and names the trace logger after moduleName.
		/// TraceInfo is a trace point called Info on that logger.
		/// </summary>
		protected MessageManagerBase(string moduleName)
		{
			_skylineGateway = SkylineGateway.Instance;
			_threadTracker = new ThreadTracker();
			_shutdownEvent = new ManualResetEventSlim();
			_workQueueCallbacks = new Dictionary<string, Action<GenericMessage>>();
			_instanceQueueCallbacks = new Dictionary<string, Action<GenericMessage>>();

			TraceLogger = _skylineGateway.MakeTraceLogger(moduleName);
			TraceInfo = TraceLogger.MakeTracePoint("Info");
		}

		/// <summary>
		/// Sets the shutdown event before calling the tracker, so delayed spawns still waiting
		/// return without running their function. Throws ObjectDisposedException after Dispose,
		/// because the event and the tracker have been disposed by then.
		/// </summary>
		public virtual void Shutdown(int millisecondsTimeout)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			_shutdownEvent.Set();
			_threadTracker.ShutDown(millisecondsTimeout);
		}

		/// <summary>
		/// With newThread false, the gateway calls the handler directly. With true, the handler is
		/// stored under the type's Name and the gateway gets WorkMessageHandler, which can find the
		/// handler only when an incoming MessageName equals that Name. If the name is already
		/// registered, Dictionary.Add throws ArgumentException before the gateway is called.
		/// </summary>
		protected void ReceiveSkylineWorkMessage<T>(Action<GenericMessage> handler, bool newThread) where T : MessageBase
		{
			if (newThread)
			{
				lock (_workQueueCallbacks)
				{
					_workQueueCallbacks.Add(typeof(T).Name, handler);
					_skylineGateway.RegisterWorkMessage(typeof(T), WorkMessageHandler);
				}
			}
			else
			{
				_skylineGateway.RegisterWorkMessage(typeof(T), handler);
			}
		}

		/// <summary>
		/// Defaults newThread to true, so the handler runs on a tracked pool thread.
		/// </summary>
		protected void ReceiveSkylineWorkMessage<T>(Action<GenericMessage> handler) where T : MessageBase
		{
			ReceiveSkylineWorkMessage<T>(handler, true);
		}

		/// <summary>
		/// Follows the same scheme as the work variant, but uses the instance dictionary and
		/// InstanceMessageHandler.
		/// </summary>
		protected void ReceiveSkylineInstanceMessage<T>(Action<GenericMessage> handler, bool newThread) where T : MessageBase
		{
			if (newThread)
			{
				lock (_instanceQueueCallbacks)
				{
					_instanceQueueCallbacks.Add(typeof(T).Name, handler);
					_skylineGateway.RegisterInstanceMessage(typeof(T), InstanceMessageHandler);
				}
			}
			else
			{
				_skylineGateway.RegisterInstanceMessage(typeof (T), handler);
			}
		}

		protected void ReceiveSkylineInstanceMessage<T>(Action<GenericMessage> handler) where T : MessageBase
		{
			ReceiveSkylineInstanceMessage<T>(handler, true);
		}

		/// <summary>
		/// Holds the lock only for the lookup and queues the handler after releasing it, so handler
		/// code never runs while the lock is held. An unknown MessageName is reported to the net
		/// console and the trace log, then dropped.
		/// </summary>
		private void WorkMessageHandler(GenericMessage message)
		{
			Action<GenericMessage> handler;
			lock (_workQueueCallbacks)
			{
				if (!_workQueueCallbacks.TryGetValue(message.MessageName, out handler))
				{
					var errorMessage = "No callback registered for work message " + message.MessageName;
					MessageRouter.NetConsoleDisplay.Tell(errorMessage, null);
					TraceLogger.Error(errorMessage);
					return;
				}
			}

			ThreadPool.QueueUserWorkItem(HandlerThread, new HandlerInfo(handler, message));
		}

		private void InstanceMessageHandler(GenericMessage message)
		{
			Action<GenericMessage> handler;
			lock (_instanceQueueCallbacks)
			{
				if (!_instanceQueueCallbacks.TryGetValue(message.MessageName, out handler))
				{
					var errorMessage = "No callback registered for instance message " + message.MessageName;
					MessageRouter.NetConsoleDisplay.Tell(errorMessage, null);
					TraceLogger.Error(errorMessage);
					return;
				}
			}

			ThreadPool.QueueUserWorkItem(HandlerThread, new HandlerInfo(handler, message));
		}

		/// <summary>
		/// Bundles the handler and the message into the single state object that QueueUserWorkItem
		/// accepts.
		/// </summary>
		private class HandlerInfo
		{
			public HandlerInfo(Action<GenericMessage> handler, GenericMessage message)
			{
				Handler = handler;
				Message = message;
			}

			public Action<GenericMessage> Handler { get; }
			public GenericMessage Message { get; }
		}

		/// <summary>
		/// The using block ends the tracker scope even if the handler throws.
		/// </summary>
		private void HandlerThread(object state)
		{
			var handlerInfo = (HandlerInfo) state;
			using (_threadTracker.ThreadStarted())
			{
				handlerInfo.Handler.Invoke(handlerInfo.Message);
			}
		}

		/// <summary>
		/// Each spawner queues a pool item that runs inside a tracker scope, the same way message
		/// handlers do.
		/// </summary>
		protected void SpawnTrackedThread(Action threadFunction)
		{
			ThreadPool.QueueUserWorkItem(SpawnerThread, threadFunction);
		}

		protected void SpawnTrackedThread(Action<object> threadFunction, object userData)
		{
			ThreadPool.QueueUserWorkItem(SpawnerThreadWithUserData, new SpawnerInfo(threadFunction, userData));
		}

		protected void SpawnDelayedTrackedThread(Action<object> threadFunction, object userData, int delayMilliseconds)
		{
			ThreadPool.QueueUserWorkItem(DelayedSpawnerThreadWithUserData, new DelayedSpawnerInfo(threadFunction, userData, delayMilliseconds));
		}

		private void SpawnerThread(object state)
		{
			var action = (Action)state;
			using (_threadTracker.ThreadStarted())
			{
				action.Invoke();
			}
		}

		private void SpawnerThreadWithUserData(object state)
		{
			var spawnerInfo = (SpawnerInfo)state;
			using (_threadTracker.ThreadStarted())
			{
				spawnerInfo.ThreadFunction.Invoke(spawnerInfo.UserData);
			}
		}

		/// <summary>
		/// Wait returns true if the shutdown event is set within the delay, and the function is
		/// then skipped. For example, with a 5000 ms delay and Shutdown at 1000 ms, the wait
		/// returns after about 1000 ms and the function is never called. If the event is already
		/// set, Wait returns at once. The wait itself sits inside the tracker scope.
		/// </summary>
		private void DelayedSpawnerThreadWithUserData(object state)
		{
			var spawnerInfo = (DelayedSpawnerInfo)state;
			using (_threadTracker.ThreadStarted())
			{
				if (_shutdownEvent.Wait(spawnerInfo.DelayMilliseconds))
				{
					return;
				}

				spawnerInfo.ThreadFunction.Invoke(spawnerInfo.UserData);
			}
		}

		private class SpawnerInfo
		{
			public SpawnerInfo(Action<object> threadFunction, object userData)
			{
				ThreadFunction = threadFunction;
				UserData = userData;
			}

			public Action<object> ThreadFunction { get; }
			public object UserData { get; }
		}

		private class DelayedSpawnerInfo
		{
			public DelayedSpawnerInfo(Action<object> threadFunction, object userData, int delayMilliseconds)
			{
				ThreadFunction = threadFunction;
				UserData = userData;
				DelayMilliseconds = delayMilliseconds;
			}

			public Action<object> ThreadFunction { get; }
			public object UserData { get; }
			public int DelayMilliseconds { get; }
		}

		/// <summary>
		/// Makes a new GUID string for each request, sends it with the message, and returns it, so
		/// the caller holds the conversation id that was sent.
		/// </summary>
		protected string PublishRequest(RequestMessage message)
		{
			var conversationId = Guid.NewGuid().ToString();

			_skylineGateway.PublishRequest(message, conversationId);

			return conversationId;
		}

		protected void PublishResponse(ResponseMessage message)
		{
			_skylineGateway.PublishResponse(message);
		}

		protected void PublishRoutedMessage(RoutedMessage message)
		{
			_skylineGateway.PublishRoutedMessage(message);
		}

		protected void PublishBroadcast(BroadcastMessage message)
		{
			_skylineGateway.PublishBroadcast(message);
		}

		protected void PublishGenericResponse(RoutedMessage message)
		{
			_skylineGateway.PublishGenericResponse(message);
		}

		protected void PublishGenericResponse(RoutedMessage message, Error error)
		{
			_skylineGateway.PublishGenericResponse(message, error);
		}

		/// <summary>
		/// The synchronous overloads return whatever the gateway returns, and pass any timeout
		/// through unchanged.
		/// </summary>
		protected GenericMessage PublishSynchronousMessage(RequestMessage message)
		{
			return _skylineGateway.PublishSynchronousMessage(message);
		}

		protected GenericMessage PublishSynchronousMessage(RequestMessage message, int timeout)
		{
			return _skylineGateway.PublishSynchronousMessage(message, timeout);
		}

		protected GenericResponse PublishSynchronousMessage(RoutedMessage message)
		{
			return _skylineGateway.PublishSynchronousMessage(message);
		}

		protected GenericResponse PublishSynchronousMessage(RoutedMessage message, int timeout)
		{
			return _skylineGateway.PublishSynchronousMessage(message, timeout);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the tracker and the event only once; the _disposed flag makes repeated calls do
		/// nothing. With disposing false, nothing is released.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing && !_disposed)
			{
				_threadTracker.Dispose();
				_shutdownEvent.Dispose();
				_disposed = true;
			}
		}
	}
}
