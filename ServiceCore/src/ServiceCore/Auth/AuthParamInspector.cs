/*
 * Enforces role checks before WCF service operations run. The first inspector built reads every
 * public method of ServiceWorkerHost that carries a Permission attribute and stores it in a static
 * table keyed by method name. For methods whose checks include members of DB.CheckSub, it also
 * records which argument positions must be checked. Each decorated operation gets an inspector.
 * Its BeforeCall looks the operation up and, while holding a lock on DB.Current, runs CheckRole
 * for plain checks and CheckSubRole for each value of each recorded argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using Ionic.Zip;
using ServiceCore.Auth.Store;

namespace ServiceCore.Auth
{
    public class AuthParamInspector : IParameterInspector
    {
        /// <summary>
        /// Shared by every instance and built once. Any operation name missing from it is not
        /// checked at all.
        /// </summary>
        static Dictionary<String, permissionInfo> perms;

        /// <summary>
        /// Where an argument sits in the inputs array, and whether it is an array whose elements
        /// are each checked on their own.
        /// </summary>
        class parmInfo
        {
            public int ix;
            public bool isArr;
        }

        /// <summary>
        /// Per-operation entry. paramChk is filled only when needCheckParam is true and stays null
        /// otherwise.
        /// </summary>
        class permissionInfo
        {
            public Permission perm;
            public bool needCheckParam;
            public Dictionary<Check, List<parmInfo>> paramChk; //inputId - позиция параметра при вызове метода
        }

        public AuthParamInspector()
        {
            // Only the first construction does the reflection scan, and later instances reuse the
            // table.
            if (perms != null) return;
            var d = new Dictionary<String, permissionInfo>();
            // Lowercased names of the subject checks. GetParams matches parameter names against
            // these.
            var subs = Enumerable.ToList(from s in DB.CheckSub select s.ToString().ToLower());
            foreach (var meth in typeof(ServiceWorkerHost).GetMethods())
            {
                var attr = Attribute.GetCustomAttribute(meth, typeof(Permission)) as Permission;
                if (attr == null)
                    continue;
                var perminfo = new permissionInfo();
                perminfo.perm = attr;
                // Keyed by name alone, so overloaded methods share one entry, and the one
                // enumerated last wins.
                d[meth.Name] = perminfo;

                //смотрим - есть ли атрибуты, которые требуют ещё и проверки входных параметров
                if (!attr.CheckParams.Any(chk => DB.CheckSub.Contains(chk)))
                {
                    perminfo.needCheckParam = false;
                    continue;
                }

                // At least one check is a subject check, so BeforeCall must also look at argument
                // values.
                perminfo.needCheckParam = true;
                //ищем параметры, которые на проверке
                perminfo.paramChk = GetParams(meth.GetParameters(), subs);
            }
            // If two constructors race past the first test, this keeps the table that was assigned
            // first.
            if (perms == null)
                perms = d;
        }

        //ищем параметры, которые нужно проверить
        Dictionary<Check,List<parmInfo>> GetParams(ParameterInfo[] p, List<String> subs)
        {
            var ret = new Dictionary<Check, List<parmInfo>>();
            for (int i = 0; i < p.Length; i++)
            {
                var name = p[i].Name.ToLower();
                // The check name must start with the parameter name. For example, a parameter "ab"
                // matches a check "abc". The first match in DB.CheckSub order is the one used.
                var s = subs.FirstOrDefault(s1 => s1.StartsWith(name));
                if (s == null) 
                    continue;
                var sub = (Check)Enum.Parse(typeof(Check), s);
                if (!ret.ContainsKey(sub))
                    ret[sub] = new List<parmInfo>();
                // One check can collect several parameters. Each parameter is added under at most
                // one check.
                ret[sub].Add(new parmInfo {isArr = p[i].ParameterType.IsArray, ix = i});
            }
            return ret;
        }

        /// <summary>
        /// Calls CheckSubRole once per value. A scalar argument is cast to int, and an array
        /// argument is enumerated as int values, so an empty array makes no calls. A null argument
        /// throws during the cast or the enumeration.
        /// </summary>
        void CheckAttrValues(DB db, permissionInfo perm, object[] inputs)
        {
            foreach (var chkS in perm.paramChk)
            {
                foreach (var chk in chkS.Value)
                {
                    if (chk.isArr)
                    {
                        foreach (int arrVal in (IEnumerable<int>)inputs[chk.ix])
                            db.CheckSubRole(chkS.Key, arrVal);
                    }
                    else
                        db.CheckSubRole(chkS.Key, (int)inputs[chk.ix]);
                }
            }
        }

        /// <summary>
        /// Marks the current WCF context as unauthorized, then throws with "Unauthorized" as the
        /// message.
        /// </summary>
        void Unauth()
        {
            WcfContext.Current.Items["ssid"] = "unauthorized";
            throw new Exception(HttpStatusCode.Unauthorized.ToString());
        }

        /// <summary>
        /// Handles only checks outside DB.CheckSub. Subject checks are left to CheckAttrValues
        /// because they need argument values.
        /// </summary>
        void CheckAttr(DB db, permissionInfo perm)
        {
            foreach (var check in perm.perm.CheckParams)
            {
                if (!DB.CheckSub.Contains(check))
                {
                    db.CheckRole(check);
                    continue;
                }
            }
        }

        /// <summary>
        /// The returned null becomes the correlation state, which AfterCall ignores.
        /// </summary>
        public object BeforeCall(string operationName, object[] inputs)
        {
            if (perms.ContainsKey(operationName))
            {
                var perm = perms[operationName];
                var db = DB.Current; 
                // Holding the lock on the shared DB instance serializes the role checks of
                // concurrent calls that use it.
                lock (db)
                {
                    CheckAttr(db, perm);
                    if (perm.needCheckParam)
                        CheckAttrValues(db, perm, inputs);
                }
            }
            return null;
        }

        public void AfterCall(string operationName, object[] outputs, object returnValue, object correlationState)
        {
        }

    }

    /// <summary>
    /// Placed on service operations to list required checks. WCF then calls it as an operation
    /// behavior to attach the inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class Permission : Attribute, IOperationBehavior
    {
        /// <summary>
        /// Checks that belong to DB.CheckSub are applied to argument values, and all others are
        /// applied as plain role checks.
        /// </summary>
        public HashSet<Check> CheckParams;

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
            // On the client side the inspector runs too. Its BeforeCall uses the same static
            // table.
            clientOperation.ParameterInspectors.Add(new AuthParamInspector());
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.ParameterInspectors.Add(new AuthParamInspector());
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        public Permission(params Check[] p)
        {
            CheckParams = new HashSet<Check>(p);
        }
    }
}
