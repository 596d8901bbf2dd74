/*
 * Gives clients an operation that does nothing, so a successful call shows that the service
 * endpoint can be reached.
 */
using System.ServiceModel;

namespace Agent.ServiceCore.Test
{
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Reentrant
        )]
    public class TestConnectionService : ITestConnectionService
    {
        public void InitialiseConnection()
        {
        }
    }
}
