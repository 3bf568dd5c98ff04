/*
 * Per-operation item bag for WCF. Current finds the instance attached to OperationContext.Current,
 * or creates and attaches one, so Items lasts as long as that operation. It must be called inside
 * a WCF operation, where OperationContext.Current is set.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace ServiceCore
{
    public class WcfContext : IExtension<OperationContext>
    {
        readonly IDictionary<string, object> items;

        WcfContext()
        {
            items = new Dictionary<string, object>();
        }

        public IDictionary<string, object> Items
        {
            get { return items; }
        }

        public static WcfContext Current
        {
            get
            {
                WcfContext context = OperationContext.Current.Extensions.Find<WcfContext>();
                if (context == null)
                {
                    context = new WcfContext();
                    OperationContext.Current.Extensions.Add(context);
                }
                return context;
            }
        }

        public void Attach(OperationContext owner) {}

        public void Detach(OperationContext owner) {}
    }
}
