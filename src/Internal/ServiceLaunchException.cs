/*
 * Signals a failed service start or attach. ProcessLaunchInfo and RunningServiceProcess throw it,
 * and Pod catches it and turns its message into a failed launch result.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
    [Serializable]
    public class ServiceLaunchException : Exception
    {
        public ServiceLaunchException()
        {
        }

        public ServiceLaunchException(string message)
            : base(message)
        {
        }

        public ServiceLaunchException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor that restores the base exception state.
        /// </summary>
        protected ServiceLaunchException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Adds no fields, so it only delegates to the base serializer.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
