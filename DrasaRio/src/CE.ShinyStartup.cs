/*
 * Provides a startup step whose async Startup always completes with true.
 */
using System.Threading.Tasks;

namespace DrasaRio
{
    public class IxravoShinyStartup
    {

        public async Task<bool> Startup() { 
            return true;

        }

    }
}
