/*
 * Pairs a function name with a JSON string payload.
 */
using Newtonsoft.Json;

namespace DaldaLix.ViewModels
{
    public class InvokeJsonFunction
    {
        public string Function { get; set; }
        public string Json { get; set; }
    }
}
