/*
 * Hands Pod a new RunningServiceProcess on every call.
 */
namespace NationalInstruments.Skyline.ServiceManager.Internal
{
    internal class ProcessFactory : IProcessFactory
    {
        public IManagedProcess CreateServiceProcess()
        {
            return new RunningServiceProcess();
        }
    }
}
