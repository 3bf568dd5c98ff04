using System.Collections.Generic;
using System.ServiceModel;
using System.Text;

namespace ServiceCore
{
    // First pass: the page's files only; the operations come with the ServiceCore work.
    [ServiceContract]
    public class ServiceWorkerHost
    {
        public static Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public static void initStatic()
        {
            files = new Dictionary<string, byte[]>();
            files["js/_plugins.js"] = Encoding.UTF8.GetBytes("var plugins = {};\n");
        }
    }
}
