using System.Threading.Tasks;
using Shiny;
using Shiny.BluetoothLE;
using Shiny.BluetoothLE.Hosting;
using Shiny.Stores;
using Android.Widget;

namespace DrasaRio
{
    public class IxravoShinyStartup
    {

        /// <summary>
        /// This always completes with true.
        /// </summary>
        public async Task<bool> Startup() { 
            return true;

        }

    }
}
