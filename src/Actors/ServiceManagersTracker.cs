/*
 * Exchanges heartbeats with service managers on other nodes and tracks how long it has been since
 * each one was last heard from. A repeating timer fires at once and then every 5 seconds,
 * broadcasting this node's heartbeat and checking the record of each known peer. A peer that is
 * silent for more than 15 seconds is marked tardy, and one that is silent for more than 600
 * seconds is presumed dead and dropped. The state tracker is told when heartbeats are missed,
 * resume or stop for good. A request for running managers returns each known peer plus this node,
 * sorted by name.
 */
using System;
using System.Collections.Generic;
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Linq;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
	public class ServiceManagersTracker : SkylineReceiveActor
	{
		public static readonly string ModuleName = "ServiceManagersTracker";

		/// <summary>
		/// Checks run only on timer ticks, so a state change can be seen up to one interval after
		/// its threshold passes.
		/// </summary>
		private const int HeartbeatIntervalInSeconds = 5;

		private const int TardyAfterSeconds = 15;

		private const int DeadAfterSeconds = 600;

		private readonly IActorRef _serviceStateTracker;

		/// <summary>
		/// One record per peer node name. The local node is never stored and is added only when a
		/// response is built.
		/// </summary>
		private readonly Dictionary<string, ServiceManagerPingRecord> _knownServiceManagers;

		private readonly ICancelable _heartbeatTimer;

		private class SendHeartbeatCmd
		{
		}

		public class ServiceManagerMissedHeartbeats
		{
			public string NodeName
			{
				get;
				set;
			}
		}

		public class ServiceManagerHeartbeatsResumed
		{
			public string NodeName
			{
				get;
				set;
			}
		}

		public class ServiceManagerPresumedDead
		{
			public string NodeName
			{
				get;
				set;
			}
		}

		private class ServiceManagerPingRecord
		{
			public DateTime LastHeartbeatTime
			{
				get;
				private set;
			}

			public bool Tardy
			{
				get;
				private set;
			}

			public ServiceManagerPingRecord()
			{
				RefreshHeartbeat();
			}

			public void RefreshHeartbeat()
			{
				LastHeartbeatTime = DateTime.Now;
				Tardy = false;
			}

			public void MissedHeartbeat()
			{
				Tardy = true;
			}
		}

		public ServiceManagersTracker(IActorRef serviceStateTracker)
			: base(ModuleName)
		{
			_serviceStateTracker = serviceStateTracker;
			_knownServiceManagers = new Dictionary<string, ServiceManagerPingRecord>();
			Receive(delegate(SendHeartbeatCmd m)
			{
				SendHeartbeatAndCheckForMissedHeartbeats();
			});
			ReceiveSkylineInstanceMessage<SvcMgrHeartbeatBroadcast>("SvcMgrHeartbeatBroadcast", delegate(GenericMessage m)
			{
				Handle(m.ToSvcMgrHeartbeatBroadcast());
			});
			ReceiveSkylineWorkMessage<SvcMgrRunningServiceManagersRequest>("SvcMgrRunningServiceManagersRequest", delegate(GenericMessage m)
			{
				Handle(m.ToSvcMgrRunningServiceManagersRequest());
			});
			_heartbeatTimer = Context.System.Scheduler.ScheduleTellRepeatedlyCancelable(TimeSpan.Zero, TimeSpan.FromSeconds(HeartbeatIntervalInSeconds), Self, new SendHeartbeatCmd(), Self);
		}

		protected override void PostStop()
		{
			// A stopped or restarted actor's timer ends with it; a restart starts a new one.
			_heartbeatTimer.Cancel();
			base.PostStop();
		}

		private void Handle(SvcMgrHeartbeatBroadcast broadcast)
		{
			// This node's own broadcasts come back to it and are ignored.
			if (broadcast.NodeName != ManagedServiceBase.NodeName)
			{
				if (_knownServiceManagers.TryGetValue(broadcast.NodeName, out var record))
				{
					if (record.Tardy)
					{
						_serviceStateTracker.Tell(new ServiceManagerHeartbeatsResumed
						{
							NodeName = broadcast.NodeName
						});
					}
					record.RefreshHeartbeat();
				}
				else
				{
					// A peer's first heartbeat, or its first one after being dropped as dead, only
					// creates a record; no message goes to the state tracker.
					_knownServiceManagers.Add(broadcast.NodeName, new ServiceManagerPingRecord());
				}
			}
		}

		private void Handle(SvcMgrRunningServiceManagersRequest message)
		{
			// Times are kept in local time and converted to UTC for the response. Each peer is
			// reported as Tardy or Active.
			List<NodeStatusRecord> records = ( from kvp in _knownServiceManagers
				select new NodeStatusRecord
				{
					NodeName = kvp.Key,
					LastHeartbeatTime = kvp.Value.LastHeartbeatTime.ToUniversalTime(),
					Status = (kvp.Value.Tardy ? NodeStatus.Tardy : NodeStatus.Active)
				}).ToList();
			// This node is always listed as Active, with the current time as its heartbeat.
			records.Add(new NodeStatusRecord
			{
				NodeName = ManagedServiceBase.NodeName,
				LastHeartbeatTime = DateTime.UtcNow,
				Status = NodeStatus.Active
			});
			List<NodeStatusRecord> responses = (from s in records
				orderby s.NodeName
				select s).ToList();
			PublishResponse(new SvcMgrRunningServiceManagersResponse(message, responses));
		}

		private void SendHeartbeatAndCheckForMissedHeartbeats()
		{
			PublishBroadcast(new SvcMgrHeartbeatBroadcast(ManagedServiceBase.NodeName));
			// Names are collected here and removed after the loop, because removing from a
			// dictionary during its foreach would throw.
			List<string> deadServiceManagers = new List<string>();
			foreach (KeyValuePair<string, ServiceManagerPingRecord> knownServiceManager in _knownServiceManagers)
			{
				if (knownServiceManager.Value.Tardy)
				{
					// Only tardy peers can be presumed dead. Example: the last heartbeat was at 0
					// s; a tick at 20 s marks the peer tardy, and the first tick after 600 s
					// reports it dead.
					if (DateTime.Now - knownServiceManager.Value.LastHeartbeatTime > TimeSpan.FromSeconds(DeadAfterSeconds))
					{
						_serviceStateTracker.Tell(new ServiceManagerPresumedDead
						{
							NodeName = knownServiceManager.Key
						});
						deadServiceManagers.Add(knownServiceManager.Key);
					}
				}
				else if (DateTime.Now - knownServiceManager.Value.LastHeartbeatTime > TimeSpan.FromSeconds(TardyAfterSeconds))
				{
					// Sent only once per silence, because the tardy flag routes later ticks to the
					// dead check.
					_serviceStateTracker.Tell(new ServiceManagerMissedHeartbeats
					{
						NodeName = knownServiceManager.Key
					});
					knownServiceManager.Value.MissedHeartbeat();
				}
			}
			deadServiceManagers.ForEach(delegate(string entry)
			{
				_knownServiceManagers.Remove(entry);
			});
		}
	}
}
