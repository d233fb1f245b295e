/*
 * Holds one service's groups, keyed by group name and built from a ServiceDescriptor, and replaces
 * or deletes them on request. A change is applied at once only when no group reports running
 * instances. Otherwise it is recorded as pending, either a Change with its new descriptor or a
 * Delete, and TryApplyingPendingDescriptorIfAvailable applies it later. Each rebuild or removal
 * first goes through ClearServiceGroups, which unsubscribes every group from the service manager's
 * snapshot updates before dropping it. One lock object guards the groups and the pending state, so
 * a running check and the action that follows it happen together.
 */
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.ServiceManager.Actors;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
	public class NamedService : MessageManagerBase
	{
		public static readonly string ModuleName = "NamedService";

		private readonly ServiceManager _serviceManager;
		/// <summary>
		/// Holds None, Change or Delete. Only with Change does _pendingDescriptor hold a
		/// descriptor; otherwise it is null.
		/// </summary>
		private PendingDescriptorChangeType _pendingDescriptorChangeType;
		private ServiceDescriptor _pendingDescriptor;
		/// <summary>
		/// A C# lock can be re-entered by the thread that holds it, so the Try methods can read the
		/// locking properties below while already holding it.
		/// </summary>
		private readonly object _lock;

		public string ServiceName { get; private set; }
		public Dictionary<string, NamedServiceGroup> ServiceGroups { get; private set; }

		/// <summary>
		/// Returns true if at least one group reports running instances, and false when there are
		/// no groups.
		/// </summary>
		public bool AnyInstancesRunning
		{
			get
			{
				lock (_lock)
				{
					foreach (var serviceGroup in ServiceGroups)
					{
						if (serviceGroup.Value.AnyInstancesRunning)
						{
							return true;
						}
					}
					return false;
				}
			}
		}

		public bool HasPendingDescriptorChange
		{
			get
			{
				lock(_lock)
				{
					return _pendingDescriptorChangeType != PendingDescriptorChangeType.None;
				}
			}
		}

		/// <summary>
		/// Only groups built here receive the caller's allowAutomaticStart; every later rebuild
		/// passes false.
		/// </summary>
		public NamedService(ServiceManager serviceManager, ServiceDescriptor descriptor, bool allowAutomaticStart)
			: base(ModuleName)
		{
			_serviceManager = serviceManager;

			ServiceName = descriptor.Name;
			ServiceGroups = new Dictionary<string, NamedServiceGroup>();
			_pendingDescriptorChangeType = PendingDescriptorChangeType.None;
			_lock = new object();

			foreach (var serviceGroup in descriptor.ServiceGroups)
			{
				StartServiceGroup(descriptor, serviceGroup.Name, allowAutomaticStart);
			}
		}

		/// <summary>
		/// The first group with a given name is kept. A later group with the same name is reported
		/// to the net console and the trace log and skipped.
		/// </summary>
		private void StartServiceGroup(ServiceDescriptor descriptor, string serviceGroupName, bool allowAutomaticStart)
		{
			if (!ServiceGroups.ContainsKey(serviceGroupName))
			{
				var serviceGroup = new NamedServiceGroup(_serviceManager, descriptor, serviceGroupName, allowAutomaticStart);
				ServiceGroups.Add(serviceGroupName, serviceGroup);
			}
			else
			{
				var error = "ERROR: Two service group descriptors for service " + descriptor.Name + " contain the name '" + serviceGroupName + "' on node '" + ManagedServiceBase.NodeName + "'";
				MessageRouter.NetConsoleDisplay.Tell(error, null);
				TraceLogger.Error(error);
			}
		}

		/// <summary>
		/// Returns false and changes nothing when nothing is pending or instances are still
		/// running. Otherwise it clears the groups and then does one of two things. For a pending
		/// Delete, it sets shouldDeleteService and leaves the pending type as Delete. For a pending
		/// Change, it resets the pending state and rebuilds the groups from the stored descriptor
		/// with automatic start off.
		/// </summary>
		public bool TryApplyingPendingDescriptorIfAvailable(out bool shouldDeleteService)
		{
			lock (_lock)
			{
				if (!HasPendingDescriptorChange || AnyInstancesRunning)
				{
					shouldDeleteService = false;
					return false;
				}

				// This important that this is done within the lock so no new instances will spawn
				ClearServiceGroups();

				if (_pendingDescriptorChangeType == PendingDescriptorChangeType.Delete)
				{
					shouldDeleteService = true;
				}
				else
				{
					_pendingDescriptorChangeType = PendingDescriptorChangeType.None;
					var pendingDescriptor = _pendingDescriptor;
					_pendingDescriptor = null;

					foreach (var serviceGroup in pendingDescriptor.ServiceGroups)
					{
						StartServiceGroup(pendingDescriptor, serviceGroup.Name, false);
					}

					shouldDeleteService = false;
				}

				return true;
			}
		}

		/// <summary>
		/// If instances are running, it marks deletion as pending, discards any pending Change and
		/// returns false; the deletion can finish later through
		/// TryApplyingPendingDescriptorIfAvailable. Otherwise it clears the groups at once and
		/// returns true.
		/// </summary>
		public bool TryReadyForDeletion()
		{
			lock (_lock)
			{
				if (AnyInstancesRunning)
				{
					_pendingDescriptorChangeType = PendingDescriptorChangeType.Delete;
					_pendingDescriptor = null;

					return false;
				}

				ClearServiceGroups();

				return true;
			}
		}
		/// <summary>
		/// If instances are running, it stores the descriptor as a pending Change, replacing any
		/// earlier pending Change or Delete. Otherwise it drops any pending state and rebuilds the
		/// groups from the descriptor with automatic start off.
		/// </summary>
		public bool TryReplaceServiceDescriptor(ServiceDescriptor serviceDescriptor)
		{
			lock (_lock)
			{
				if (AnyInstancesRunning)
				{
					_pendingDescriptorChangeType = PendingDescriptorChangeType.Change;
					_pendingDescriptor = serviceDescriptor;
					return false;
				}

				_pendingDescriptorChangeType = PendingDescriptorChangeType.None;
				_pendingDescriptor = null;

				ClearServiceGroups();
				foreach (var serviceGroup in serviceDescriptor.ServiceGroups)
				{
					StartServiceGroup(serviceDescriptor, serviceGroup.Name, false);
				}

				return true;
			}
		}

		/// <summary>
		/// Takes the same lock, so it works both when called on its own and from inside the Try
		/// methods.
		/// </summary>
		public void ClearServiceGroups()
		{
			lock (_lock)
			{
				foreach (var serviceGroup in ServiceGroups)
				{
					_serviceManager.UnsubscribeFromSnapshotUpdates(serviceGroup.Value);
				}
				ServiceGroups.Clear();
			}
		}

		private enum PendingDescriptorChangeType
		{
			None,
			Change,
			Delete,
		}
	}
}
