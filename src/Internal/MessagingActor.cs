/*
 * Exposes the base message manager's routed-message publishing through IMessagingActor, so Pod can
 * send routed messages through a public method.
 */
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
    internal class MessagingActor : MessageManagerBase, IMessagingActor
    {
        public MessagingActor(string moduleName)
                    : base(moduleName)
        {
        }

        public void PublishRoutedMessage(RoutedMessage message)
        {
            base.PublishRoutedMessage(message);
        }
    }
}
