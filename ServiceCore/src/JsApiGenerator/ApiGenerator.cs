/*
 * Builds a JavaScript client script for a WCF-style service assembly by reflection and returns it
 * as a string. Generate first finds the [ServiceContract] type and the [DataContract] types
 * (PrepareTypes), then widens that set through return types, parameter types and their members
 * (GetServiceInOutTypes, AddSubtypes, JS_LocalType). It then writes a JSDoc typedef per collected
 * type, the fixed JS header and transport helpers inside an "api" object, and for every operation
 * a sync and an async wrapper, each with its JSDoc hint (JS_MethodApi dispatching to the GenJs*
 * methods). JS_TypeName maps CLR types to JSDoc names, and JS_WrapType picks client-side
 * conversions from those names. The static serviceAssembly is written by Generate and read by
 * JS_LocalType, so the helpers only give meaningful results during a Generate call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization;
using System.IO;
using System.ServiceModel;

namespace JsApiGenerator
{
    /// <summary>
    /// Stateless apart from the static serviceAssembly field; all members are static and are driven
    /// from Generate.
    /// </summary>
    class ApiGenerator
    {
        /// <summary>
        /// Operation names skipped even when they carry [OperationContract]. The HashSet uses the
        /// default comparer, so matching is exact and case-sensitive.
        /// </summary>
        private static HashSet<string> ExcludeMethods = new HashSet<string>() { "Index", "StaticContent" }; 
        /// <summary>
        /// Membership is by exact type, so int? does not match here but reaches the Nullable branch
        /// of JS_TypeName. Types not listed, such as byte or uint, are not mapped to Number and
        /// fall through to the later branches.
        /// </summary>
        private static HashSet<Type> NumericType = new HashSet<Type>() { typeof(int), typeof(long), typeof(float), typeof(decimal), typeof(double), typeof(short) };        

        #region JS_CONTENT
        /// <summary>
        /// Emitted first. It assigns the global DEBUG flag that remote_call_async reads before
        /// logging responses. It also declares the callback typedefs (BeforeServerCall,
        /// AfterServerCall, ErrorServerCall, OnUnauth) and KeyValue, which the generated hints and
        /// dictFromCs refer to.
        /// </summary>
        private const string JS_HEAD = @"
//   <<<<<<<<Auto generated code>>>>>>>>>
//   !!!!!!Any changes are dropped!!!!!!!
    DEBUG=false;
   /**
     * CallBack method before request
     *@callback BeforeServerCall
     *  @param {String} methodname
     */

   /**
     * CallBack method after request
     *@callback AfterServerCall
     *  @param {String} methodname
     */
   /**
     * CallBack method error request
     *@callback ErrorServerCall
     *  @param {String} methodname
     */
   /**
     * CallBack method on unauth
     *@callback OnUnauth
     *  @param {String} methodname
     */

   /**
     * @typedef {Object} KeyValue
     *  @property {String} Key
     *  @property {String} Value
     */
";
        /// <summary>
        /// Opens the "api" object literal and leaves it open; JS_APITAIL closes it. serviceName is
        /// built from the page's own protocol and host, so every call goes to the same origin.
        /// dtToCs uses moment to write the "\/Date(ms+zone)\/" form, e.g. epoch 0 in UTC gives
        /// /Date(0+0000)/. dictToCs turns {a:1} into {keys:['a'], values:[1]}, and dictFromCs turns
        /// Key/Value pairs back into an object, mapping the strings 'true' and 'false' to booleans.
        /// </summary>
        private const string JS_APIHEAD = @"
api = {
    serviceName: document.location.protocol+'//'+document.location.host,
    /**
     * @type {OnUnauth}
     */
    onUnauth: undefined,
    /**
     *
     * @param {{}} date
     * @returns {String}
     */
    dtToCs: function(date)
    {
        var m = moment(date);
        return '\/Date(' + (+m) + m.format('ZZ') + ')\/';
    },
    /**
     *
     * @param {String} datestr
     * @returns {{}}
     */
    dtFromCs: function(datestr) {        
        return moment(datestr).valueOf();
    },
    /**
     *
     * @param dict
     * @returns {{keys: Array, values: Array}}
     */
    dictToCs:function(dict)
    {
        var res = {keys:[], values:[]};
        for(var key in dict)
        {
            res.keys.push(key);
            res.values.push(dict[key]);
        }
        return res;
    },
    /**
     *
     * @param {KeyValue[]} arr
     * @returns {{}}
     */
    dictFromCs:function(arr)
    {
        var dict = { };
        for(var id in arr)
        {
            var el = arr[id];
            if (el.Value === 'true')
                dict[el.Key] = true;
            else if(el.Value === 'false')
                dict[el.Key] = false;
            else
                dict[el.Key] = el.Value;
        }
        return dict;
    },

";
        /// <summary>
        /// Closes the object opened by JS_APIHEAD. The last operation wrapper before it still ends
        /// in "},", which leaves a trailing comma inside the literal.
        /// </summary>
        private const string JS_APITAIL = @"
};";
        /// <summary>
        /// remote_call POSTs JSON.stringify(params) to serviceName/method with async:false, so it
        /// blocks and returns the parsed response, or {} if the request failed. Callback order is
        /// before, then after on both success and error, then onerror on error only. On 401 it
        /// overwrites the ssid cookie with 'unauthorized' and calls api.onUnauth if one is set.
        /// remote_call_async follows the same flow but hands the data to OnSuccsess and logs it
        /// when DEBUG is true.
        /// </summary>
        private const string JS_REMOTECALL = @"
    /**
     * server call
     *  @param {string} method
     *  @param {Object} params
     *  @param {BeforeServerCall} before
     *  @param {AfterServerCall} after
     *  @param {ErrorServerCall} onerror
     */
    remote_call: function (method, params, before, after, onerror) {
        var res = {};
        if(typeof before !== 'undefined' && before)
            before(method);
        $.ajax({
            url: api.serviceName + '/' + method,
            dataType: 'json',
            contentType: 'application/json; charset=utf-8',           
            type: 'POST',
            data: JSON.stringify(params),
            async: false, 
            //timeout: 5000,
            beforeSend : function(req) {
                req.setRequestHeader('Accept','application/json');
            },
            success: function (data, textStatus) {
                if(typeof after !== 'undefined' && after)
                    after(method);
                res = data;
            },
            error: function (xhr, ajaxOptions, thrownError) {
                if(typeof after !== 'undefined' && after)
                    after(method);
                if(typeof onerror !== 'undefined' && onerror)
                    onerror(method);                
                console.log('Error on <'+method+'>');
                console.log(xhr);
                console.log(ajaxOptions);
                console.log(thrownError);
                if (xhr.status === 0) {
                    console.log('Not connected. Please verify your network connection');
                } else if (xhr.status == 404) {
                    console.log('The requested page not found [404]');
                } else if (xhr.status == 500) {
                    console.log('Internal Server Error [500]');
                } else if(xhr.status == 401){
                    document.cookie = 'ssid=unauthorized;path=/';
                    if(typeof api.onUnauth !== 'undefined' && api.onUnauth)
                        api.onUnauth(method);
                }
            }
        });
        
        return res;
    },

    /**
     * server Async call
     *  @param {*} OnSuccsess
     *  @param {string} method
     *  @param {Object} params
     *  @param {BeforeServerCall} before
     *  @param {AfterServerCall} after
     *  @param {ErrorServerCall} onerror
     */
    remote_call_async: function (OnSuccsess, method, params, before, after, onerror) {
        if(typeof before !== 'undefined' && before)
            before(method);
        $.ajax({
            url: api.serviceName+'/' + method,
            dataType: 'json',
            contentType: 'application/json; charset=utf-8',
            type: 'POST',
            data: JSON.stringify(params),
            async: true,
            //timeout: 5000,
            beforeSend : function(req) {
                req.setRequestHeader('Accept','application/json');
            },
            success: function (data, textStatus) {
                if(typeof after !== 'undefined' && after)
                    after(method);
                OnSuccsess(data);
                if (DEBUG)
                    console.log(data);
            },
            error: function (xhr, ajaxOptions, thrownError) {
                if(typeof after !== 'undefined' && after)
                    after(method);
                if(typeof onerror !== 'undefined' && onerror)
                    onerror(method);
                console.log('Error on <'+method+'>');
                console.log(xhr);
                console.log(ajaxOptions);
                console.log(thrownError);
                if (xhr.status === 0) {
                    console.log('Not connected. Please verify your network connection');
                } else if (xhr.status == 404) {
                    console.log('The requested page not found [404]');
                } else if (xhr.status == 500) {
                    console.log('Internal Server Error [500]');
                } else if(xhr.status == 401){
                    document.cookie = 'ssid=unauthorized;path=/';
                    if(typeof api.onUnauth !== 'undefined' && api.onUnauth)
                        api.onUnauth(method);
                }
            }
        });
    },";

        /// <summary>
        /// make_base_auth builds a Basic Authorization header by base64-encoding "user:password"
        /// through the $.base64 plugin. remote_call_auth differs from remote_call in two ways: it
        /// calls "after" once, after the blocking request returns, and on 401 it returns false
        /// instead of calling api.onUnauth. The async variant reports a 401 by calling
        /// OnSuccsess(false).
        /// </summary>
        private const string JS_REMOTECALLAUTH = @"
    make_base_auth: function(user, password)
        {
            var tok = user + ':' + password;
            var hash = $.base64.encode(tok);
            return 'Basic ' + hash;
        },

    /**
     * server call with auth
     *  @param {string} method
     *  @param {Object} params
     *  @param {string} login
     *  @param {string} pass
     *  @param {BeforeServerCall} before
     *  @param {AfterServerCall} after
     *  @param {ErrorServerCall} onerror
     */
    remote_call_auth: function(method, params, login, pass, before, after, onerror)
        {
            var res = { };
            if (typeof before !== 'undefined' && before)
                before(method);
        $.ajax({
                url: api.serviceName + '/' + method,
            dataType: 'json',
            contentType: 'application/json; charset=utf-8',
            type: 'POST',
            data: JSON.stringify(params),
            async: false, 
            //timeout: 5000,
            beforeSend: function(req) {
                    req.setRequestHeader('Authorization', api.make_base_auth(login, pass));
                    req.setRequestHeader('Accept', 'application/json');
                },
            success: function(data, textStatus) {
                    res = data;
                },
            error: function(xhr, ajaxOptions, thrownError) {
                    if (typeof onerror !== 'undefined' && onerror)
                        onerror(method);
                    console.log('Error on <' + method + '>');
                    console.log(xhr);
                    console.log(ajaxOptions);
                    console.log(thrownError);
                    if (xhr.status === 0)
                    {
                        console.log('Not connected. Please verify your network connection');
                    }
                    else if (xhr.status == 404)
                    {
                        console.log('The requested page not found [404]');
                    }
                    else if (xhr.status == 500)
                    {
                        console.log('Internal Server Error [500]');
                    }
                    else if (xhr.status == 401)
                    {
                        document.cookie = 'ssid=unauthorized;path=/';
                        res = false;
                    }
                }
            });
            if (typeof after !== 'undefined' && after)
                after(method);
            return res;
        },

    /**
     * server Async call with auth
     *  @param {*} OnSuccsess
     *  @param {string} method
     *  @param {Object} params
     *  @param {string} login
     *  @param {string} pass
     *  @param {BeforeServerCall} before
     *  @param {AfterServerCall} after
     *  @param {ErrorServerCall} onerror
     */
    remote_call_auth_async: function(OnSuccsess, method, params, login, pass, before, after, onerror)
        {
            if (typeof before !== 'undefined' && before)
                before(method);
        $.ajax({
                url: api.serviceName + '/' + method,
            dataType: 'json',
            contentType: 'application/json; charset=utf-8',
            type: 'POST',
            data: JSON.stringify(params),
            async: true,
            //timeout: 15000,
            beforeSend: function(req) {
                    req.setRequestHeader('Authorization', api.make_base_auth(login, pass));
                    req.setRequestHeader('Accept', 'application/json');
                },
            success: function(data, textStatus) {
                    if (typeof after !== 'undefined' && after)
                        after(method);
                    OnSuccsess(data);
                },
            error: function(xhr, ajaxOptions, thrownError) {
                    if (typeof after !== 'undefined' && after)
                        after(method);
                    if (typeof onerror !== 'undefined' && onerror)
                        onerror(method);
                    console.log('Error on <' + method + '>');
                    console.log(xhr);
                    console.log(ajaxOptions);
                    console.log(thrownError);
                    if (xhr.status === 0)
                    {
                        console.log('Not connected. Please verify your network connection');
                    }
                    else if (xhr.status == 404)
                    {
                        console.log('The requested page not found [404]');
                    }
                    else if (xhr.status == 500)
                    {
                        console.log('Internal Server Error [500]');
                    }
                    else if (xhr.status == 401)
                    {
                        document.cookie = 'ssid=unauthorized;path=/';
                        OnSuccsess(false);
                    }
                }
            });
        },
    
";

        /// <summary>
        /// These helpers send the file argument as the raw request body. processData is false, so
        /// jQuery does not serialize it, and the content type is application/octet-stream.
        /// Callbacks and 401 handling match remote_call and remote_call_async.
        /// </summary>
        private const string JS_SENDFILE = @"
    /**
     * server call sending file only
     *  @param {string} method
     *  @param {Object} params
     *  @param {BeforeServerCall} before
     *  @param {AfterServerCall} after
     *  @param {ErrorServerCall} onerror
     */
    sendfile_call: function (method, file, before, after, onerror) {
        var res = {};
        if(typeof before !== 'undefined' && before)
            before(method);
        $.ajax({
            url: api.serviceName + '/' + method,            
            processData: false,  // tell jQuery not to process the data
            contentType: 'application/octet-stream',
            //contentType: false,  // tell jQuery not to set contentType
            type: 'POST',
            data: file,
            async: false, 
            //timeout: 5000,
            beforeSend : function(req) {
                req.setRequestHeader('Accept','application/json');
            },
            success: function (data, textStatus) {
                if(typeof after !== 'undefined' && after)
                    after(method);
                res = data;
            },
            error: function (xhr, ajaxOptions, thrownError) {
                if(typeof after !== 'undefined' && after)
                    after(method);
                if(typeof onerror !== 'undefined' && onerror)
                    onerror(method);
                console.log('Error on <'+method+'>');
                console.log(xhr);
                console.log(ajaxOptions);
                console.log(thrownError);
                if (xhr.status === 0) {
                    console.log('Not connected. Please verify your network connection');
                } else if (xhr.status == 404) {
                    console.log('The requested page not found [404]');
                } else if (xhr.status == 500) {
                    console.log('Internal Server Error [500]');
                } else if(xhr.status == 401){
                    document.cookie = 'ssid=unauthorized;path=/';
                    if(typeof api.onUnauth !== 'undefined' && api.onUnauth)
                        api.onUnauth(method);
                }
            }
        });
        
        return res;
    },

    /**
     * server Async call sending file only
     *  @param {*} OnSuccsess
     *  @param {string} method
     *  @param {Object} params
     *  @param {BeforeServerCall} before
     *  @param {AfterServerCall} after
     *  @param {ErrorServerCall} onerror
     */
    sendfile_call_async: function (OnSuccsess, method, file, before, after, onerror) {
        if(typeof before !== 'undefined' && before)
            before(method);
        $.ajax({
            url: api.serviceName+'/' + method,
            processData: false,  // tell jQuery not to process the data
            //contentType: false,  // tell jQuery not to set contentType
            contentType: 'application/octet-stream',
            type: 'POST',
            data: file,
            async: true,
            //timeout: 5000,
            beforeSend : function(req) {
                req.setRequestHeader('Accept','application/json');
            },
            success: function (data, textStatus) {
                if(typeof after !== 'undefined' && after)
                    after(method);
                OnSuccsess(data);
            },
            error: function (xhr, ajaxOptions, thrownError) {
                if(typeof after !== 'undefined' && after)
                    after(method);
                if(typeof onerror !== 'undefined' && onerror)
                    onerror(method);
                console.log('Error on <'+method+'>');
                console.log(xhr);
                console.log(ajaxOptions);
                console.log(thrownError);
                if (xhr.status === 0) {
                    console.log('Not connected. Please verify your network connection');
                } else if (xhr.status == 404) {
                    console.log('The requested page not found [404]');
                } else if (xhr.status == 500) {
                    console.log('Internal Server Error [500]');
                } else if(xhr.status == 401){
                    document.cookie = 'ssid=unauthorized;path=/';
                    if(typeof api.onUnauth !== 'undefined' && api.onUnauth)
                        api.onUnauth(method);
                }
            }
        });
    },";
        #endregion

        /// <summary>
        /// JS_LocalType counts a type as local if it comes from this assembly, or from an assembly
        /// whose full name starts with "EntityData".
        /// </summary>
        static private Assembly serviceAssembly;

        //wrap js types
        static private string JS_WrapType(string jstypename, string paramName)
        {
            // Maps a JSDoc type name from JS_TypeName to the client-side conversion for a
            // parameter. For example, a Date parameter named "from" becomes "api.dtToCs(from)" and
            // a Dictionary becomes "api.dictToCs(arg)". Any other name is passed through as is, so
            // this must stay in step with the strings JS_TypeName returns.
            if (jstypename == "Date")
                return "api.dtToCs(" + paramName + ")";
            else if(jstypename == "Object")
                return "api.dictToCs(" + paramName + ")";
            else
                return paramName;
        }
        /// <summary>
        /// Branch order matters. List&lt;&gt; and Nullable&lt;&gt; are unwrapped recursively, so
        /// List&lt;DateTime?&gt; goes List → Nullable → DateTime and yields "Date[]".
        /// Dictionary&lt;,&gt; yields "Object", which JS_WrapType turns into api.dictToCs. Stream
        /// yields lowercase "object", which JS_WrapType does not match, so stream arguments pass
        /// through unconverted.
        /// </summary>
        static private string JS_TypeName(Type jstype)
        {
            // The result strings are compared literally elsewhere: JS_WrapType keys on "Date" and
            // "Object", and the wrap_ test keys on a "wrap_" prefix of the returned name.
            if (NumericType.Contains(jstype))
                return "Number";
            else if (jstype == typeof(string))
                return "String";
            else if (jstype == typeof(bool))
                return "Boolean";
            else if (jstype == typeof(DateTime))
                return "Date";
            else if (jstype == typeof(Stream))
                return "object"; //“object”, “Object", “Date”, “String”, “Number", or “Boolean
            else if (jstype.IsGenericType && jstype.GetGenericTypeDefinition() == typeof(List<>))
                return JS_TypeName(jstype.GetGenericArguments()[0]) + "[]";
            else if (Attribute.GetCustomAttribute(jstype, typeof(DataContractAttribute)) != null)
                return jstype.Name;
            else if (jstype.IsGenericType && jstype.GetGenericTypeDefinition() == typeof(Nullable<>))
                return JS_TypeName(jstype.GetGenericArguments()[0]);
            else if (jstype.IsGenericType && jstype.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                return "Object";
            else
            {
                // This is a fallback for collection types that are not List<T> but implement
                // IList<T>, such as arrays. For example, int[] implements IList<int> and yields
                // "Number[]". The first matching interface wins.
                foreach (var iface in jstype.GetInterfaces())
                {
                    if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IList<>))
                        return JS_TypeName(iface.GetGenericArguments()[0]) + "[]";
                }
                // Anything still unmatched is only warned about on the console. The bare CLR name
                // is emitted so generation can carry on.
                Console.WriteLine("Warning Type " + jstype.Name + " in " + jstype.AssemblyQualifiedName);
                // JS_WrapType has no mapping for such a bare name, so an argument of this type is
                // sent to the server as is.
                return jstype.Name;
            }
        }
        /// <summary>
        /// Returns the type that should get a typedef, or null if the type is not local. For
        /// example, List&lt;Order&gt; yields Order, while string, DateTime, void or a framework
        /// Dictionary give null, so a Dictionary's key and value types are never collected.
        /// </summary>
        static private Type JS_LocalType(Type jstype)
        {
            // Unwrapping happens before the assembly test because List<> and Nullable<> are
            // framework types, and testing them first would reject local element types.
            if (jstype.IsGenericType && jstype.GetGenericTypeDefinition() == typeof(List<>))
                return JS_LocalType(jstype.GetGenericArguments()[0]);
            else if (jstype.IsGenericType && jstype.GetGenericTypeDefinition() == typeof(Nullable<>))
                return JS_LocalType(jstype.GetGenericArguments()[0]);
            else if(jstype.Assembly != serviceAssembly &&  !jstype.Assembly.FullName.StartsWith("EntityData"))
                return null;
            else if (Attribute.GetCustomAttribute(jstype, typeof(DataContractAttribute)) != null)
                return jstype;
            else
            {
                // Arrays and other IList<T> implementations from the accepted assemblies are
                // unwrapped to their element type. Otherwise the type itself is returned even
                // without [DataContract].
                foreach (var iface in jstype.GetInterfaces())
                {
                    if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IList<>))
                        return JS_LocalType(iface.GetGenericArguments()[0]);
                }
                // A local type without [DataContract], such as a plain class or enum, is still
                // returned and so gets a typedef and a member walk.
                return jstype;
            }
        }


        static private void JS_TypeApi(StringBuilder sb, Type dc)
        {
            sb.AppendLine(@"    /**");
            sb.AppendLine(@"     * @typedef {Object} " + dc.Name);
            // GetFields() without binding flags returns public static fields as well as instance
            // fields, so constants and static fields show up as properties too.
            foreach (var fi in dc.GetFields())
            {
                if (fi.IsPublic)
                    sb.AppendLine("     *  @property {"+JS_TypeName(fi.FieldType)+"} "+fi.Name+"");
            }
            // The property filter (CanWrite and CanRead) matches the one in AddSubtypes. Every
            // property type listed here has therefore also been collected for its own typedef.
            foreach (var pi in dc.GetProperties())
            {
                if (pi.CanWrite && pi.CanRead)
                    sb.AppendLine("     *  @property {" + JS_TypeName(pi.PropertyType) + "} " + pi.Name + "");
            }
            sb.AppendLine(@"     */");
            sb.AppendLine();
        }

        /// <summary>
        /// Walks the graph of public fields and read/write properties and adds every reachable
        /// local type to "all". Because all.Add returns false for a type already present, recursion
        /// stops on repeats, so cyclic references such as A-&gt;B-&gt;A terminate.
        /// </summary>
        static private void AddSubtypes(HashSet<Type> all, Type curr)
        {
            // The member selection mirrors JS_TypeApi, public fields plus read/write properties.
            // Types reached only through read-only properties are not collected.
            foreach (var fi in curr.GetFields())
            {
                if (fi.IsPublic)
                {
                    var t = JS_LocalType(fi.FieldType);
                    if (t != null)
                        if (all.Add(t))
                            AddSubtypes(all, t);
                }
            }
            foreach (var pi in curr.GetProperties())
            {
                if (pi.CanWrite && pi.CanRead)
                {
                    var t = JS_LocalType(pi.PropertyType);
                    if (t != null)
                        if (all.Add(t))
                            AddSubtypes(all, t);
                }
            }
        }

        static private void GenJsMethodHint(StringBuilder sb, MethodInfo mi)
        {
            List<ParameterInfo> ParamsInfo = mi.GetParameters().ToList();
            List<string> ParamsNames = ParamsInfo.Select(pi => pi.Name).ToList();
            List<string> ParamsTypes = ParamsInfo.Select(pi => JS_TypeName(pi.ParameterType)).ToList();

            // This is the "wrap_" convention: a single parameter whose type name starts with
            // "wrap_" is flattened into its public fields. The JS wrapper then takes one argument
            // per field instead of the wrapper object. The same test is repeated in
            // GenMethodAsyncHint and JS_MethodApi, and all three must agree or the hints will not
            // match the generated signatures.
            if (ParamsNames.Count == 1 && ParamsTypes[0].StartsWith("wrap_"))
            {
                // Each of the three copies of this block calls GetFields separately, so the JS
                // argument order is whatever order reflection returns for the wrapper's public
                // fields. Properties of the wrapper are not flattened.
                FieldInfo[] realparams = ParamsInfo[0].ParameterType.GetFields();
                ParamsNames = realparams.Select(fi => fi.Name).ToList();
                ParamsTypes = realparams.Select(fi => JS_TypeName(fi.FieldType)).ToList();
            }

            sb.AppendLine(@"    /**");

            sb.AppendLine(@"     * Sync server method " + mi.Name);

            for (int i = 0; i < ParamsNames.Count; i++)
                sb.AppendLine("     *  @param {" + ParamsTypes[i] + "} " + ParamsNames[i]);

            sb.AppendLine("     *  @param {BeforeServerCall} [before]");
            sb.AppendLine("     *  @param {AfterServerCall} [after]");
            sb.AppendLine("     *  @param {ErrorServerCall} [onerror]");

            // Sync wrappers return whatever remote_call returned, so the documented return type is
            // the server's return type mapped through JS_TypeName.
            if (mi.ReturnType != typeof(void))
                sb.AppendLine("     *  @returns {" + JS_TypeName(mi.ReturnType) + "}");
            
            sb.AppendLine(@"     */");
        }
            
        static private void GenMethodAsyncHint(StringBuilder sb, MethodInfo mi)
        {
                List<ParameterInfo> ParamsInfo = mi.GetParameters().ToList();
                List<string> ParamsNames = ParamsInfo.Select(pi => pi.Name).ToList();
                List<string> ParamsTypes = ParamsInfo.Select(pi => JS_TypeName(pi.ParameterType)).ToList();

                if (ParamsNames.Count == 1 && ParamsTypes[0].StartsWith("wrap_"))
                {
                    FieldInfo[] realparams = ParamsInfo[0].ParameterType.GetFields();
                    ParamsNames = realparams.Select(fi => fi.Name).ToList();
                    ParamsTypes = realparams.Select(fi => JS_TypeName(fi.FieldType)).ToList();
                }

                // The callback name has to be unique per operation. Two operations that share a
                // name, such as overloads, would produce the same callback typedef name.
                string onsucc = "On" + mi.Name;

                sb.AppendLine(@"    /**");

                sb.AppendLine(@"     * CallBack method for " + mi.Name);
                sb.AppendLine(@"     *@callback " + onsucc);
                if (mi.ReturnType != typeof(void))
                    sb.AppendLine("     *  @param {" + JS_TypeName(mi.ReturnType) + "} asyncdata");
                sb.AppendLine(@"     */");
                sb.AppendLine();

                sb.AppendLine(@"    /**");
                sb.AppendLine(@"     * Async server method " + mi.Name);

                // OnSuccsess is documented after the real parameters, which matches the argument
                // order GenJsMethodAsync emits.
                for (int i = 0; i < ParamsNames.Count; i++)
                    sb.AppendLine("     *  @param {" + ParamsTypes[i] + "} " + ParamsNames[i]);

                sb.AppendLine("     *  @param {" + onsucc + "} OnSuccsess");
                sb.AppendLine("     *  @param {BeforeServerCall} [before]");
                sb.AppendLine("     *  @param {AfterServerCall} [after]");
                sb.AppendLine("     *  @param {ErrorServerCall} [onerror]");
                sb.AppendLine(@"     */");
        }


        /// <summary>
        /// Emits the sync JSON wrapper. The request body keys are the parameter names, or the
        /// flattened field names for a wrap_ parameter, each paired with its converted value.
        /// </summary>
        static private void GenJsMethod(StringBuilder sb, string Name, List<string> ParamsNames, List<string> ParamsTypes)
        {
            // This is only a console note, and generation goes on unchanged. The count is taken
            // after any wrap_ flattening.
            if (ParamsNames.Count > 1)
                Console.WriteLine("ManyParams: " + Name);

            // Replace substitutes every occurrence, so %name% fills both the member name and the
            // method path that remote_call appends to serviceName.
            string tempsource = @"    %name%: function(%params%before, after, onerror)     
    {                                         
        return api.remote_call('%name%',      
                               {%paramsdict%},
                               before, after, onerror);
    },";
            
            // When there are parameters, %params% gets a trailing ", " so that "before" follows
            // cleanly. For example, (a, b) gives "Foo: function(a, b, before, after, onerror)".
            // With no parameters it gives "Foo: function(before, after, onerror)".
            string source = tempsource.Replace("%name%", Name).Replace("%params%", ParamsNames.Count > 0 ? string.Join(", ", ParamsNames) + ", " : "");

            //make paramsdict
            List<string> ParamsList = new List<string>();
            // Builds the JSON body as name:value pairs, using JS_WrapType for conversions. For
            // example, a String "id" and a Date "at" give "{id:id, at:api.dtToCs(at)}".
            for (int i = 0; i < ParamsNames.Count; i++)
                ParamsList.Add(ParamsNames[i] + ":" + JS_WrapType(ParamsTypes[i], ParamsNames[i]));
            
            // With no parameters %paramsdict% becomes empty, and the body sent is {}, which
            // JSON.stringify turns into "{}".
            source = source.Replace("%paramsdict%", string.Join(", ", ParamsList));
            sb.AppendLine(source);
            sb.AppendLine();
            sb.AppendLine();
        }

        /// <summary>
        /// The member is named Name+"Async". The template has %params% directly before ", before",
        /// and that only works because paramlist always holds at least OnSuccsess.
        /// </summary>
        static private void GenJsMethodAsync(StringBuilder sb, string Name, List<string> ParamsNames, List<string> ParamsTypes)
        {
         string tempsource = @"    %name%Async: function(%params%, before, after, onerror)   
    {                                              
        api.remote_call_async(OnSuccsess, '%name%',
                              {%paramsdict%},      
                               before, after, onerror);     
    },".Replace("%name%", Name);
         
         // The success callback is appended after the real parameters, so async wrappers take
         // (args..., OnSuccsess, before, after, onerror). ToList() copies the list so
         // the caller's ParamsNames is left unchanged.
         var paramlist = ParamsNames.ToList(); paramlist.Add("OnSuccsess");
         // With no parameters this gives "FooAsync: function(OnSuccsess, before, after, onerror)".
         // With (id) it gives "FooAsync: function(id, OnSuccsess, before, after, onerror)".
         string source = tempsource.Replace("%params%", string.Join(", ", paramlist));
         
        //make paramsdict
         List<string> ParamsList = new List<string>();
         // The body is built exactly as in GenJsMethod, so the sync and async wrappers send
         // identical JSON for the same arguments.
         for (int i = 0; i < ParamsNames.Count; i++)
                 ParamsList.Add(ParamsNames[i] + ":" + JS_WrapType(ParamsTypes[i], ParamsNames[i]));
         source = source.Replace("%paramsdict%", string.Join(", ", ParamsList));
         
         sb.AppendLine(source);
        sb.AppendLine();
        sb.AppendLine();
        }

        /// <summary>
        /// For Stream uploads the raw parameter is passed straight through as the request body,
        /// with no {} object and no type conversion. The server receives it as
        /// application/octet-stream.
        /// </summary>
        static private void GenJsFile(StringBuilder sb, string Name, List<string> ParamsNames, List<string> ParamsTypes)
       {
         //before after error
         string source = @"    %name%: function(%params%, before, after, onerror)      
    {                                            
        return api.sendfile_call('%name%',       
                                  %params%,  
                                  before, after, onerror);
    },".Replace("%name%", Name).Replace("%params%", string.Join(", ", ParamsNames));
         // JS_MethodApi only reaches this when the sole parameter is a Stream, so ParamsNames
         // holds one name. An Upload(Stream data) gives "Upload: function(data, before, after,
         // onerror)" calling api.sendfile_call('Upload', data, ...).
         sb.AppendLine(source);
        sb.AppendLine();
        sb.AppendLine();
       }

        /// <summary>
        /// This has the same shape as GenJsMethodAsync, but the raw parameter names replace
        /// %paramsdict% with no braces or conversion. Upload(Stream data) gives "UploadAsync:
        /// function(data, OnSuccsess, before, after, onerror)" calling
        /// api.sendfile_call_async(OnSuccsess, 'Upload', data, ...).
        /// </summary>
        static private void GenJsFileAsync(StringBuilder sb, string Name, List<string> ParamsNames, List<string> ParamsTypes)
       { 
       string tempsource = @"    %name%Async: function(%params%, before, after, onerror)     
    {                                                
        api.sendfile_call_async(OnSuccsess, '%name%',
                               %paramsdict%,         
                               before, after, onerror);       
    },".Replace("%name%", Name);
        var paramlist = ParamsNames.ToList(); paramlist.Add("OnSuccsess");
        string source = tempsource.Replace("%params%", string.Join(", ", paramlist)).Replace("%paramsdict%", string.Join(", ", ParamsNames));
        
        sb.AppendLine(source);
        sb.AppendLine();
        sb.AppendLine();
       }


        /// <summary>
        /// Login is special-cased. The wrapper always takes (login, pass) whatever the server
        /// parameters are, sends them both as the {Login, Pass} body and as Basic auth credentials.
        /// It leaves no %params% or %paramsdict% placeholder in the template, so those Replace
        /// calls have no effect.
        /// </summary>
        static private void GenJsLogin(StringBuilder sb, string Name, List<string> ParamsNames, List<string> ParamsTypes)
        {
            // The body keys are fixed as Login and Pass, with capital letters, whatever the
            // server's parameter names are.
            string tempsource = @"    %name%: function(login,pass,before, after, onerror)                    
    {                                                        
        return api.remote_call_auth('%name%',                
                               {Login:login,Pass:pass}, login, pass,  
                               before, after, onerror);               
    },".Replace("%name%", Name).Replace("%params%", ParamsNames.Count > 0 ? string.Join(", ", ParamsNames) + ", " : "");

            //make paramsdict
            List<string> ParamsList = new List<string>();
            for (int i = 0; i < ParamsNames.Count; i++)
                ParamsList.Add(ParamsNames[i] + ":" + JS_WrapType(ParamsTypes[i], ParamsNames[i]));
            string source = tempsource.Replace("%paramsdict%", string.Join(", ", ParamsList));

            sb.AppendLine(source);
            sb.AppendLine();
            sb.AppendLine();
        }

        /// <summary>
        /// Unlike the sync Login wrapper, this one takes its arguments and body from the server
        /// parameters. The credentials are written as the literal identifiers Login and Pass, so
        /// they resolve to the wrapper's arguments only when the parameters, or flattened wrap_
        /// fields, carry exactly those names.
        /// </summary>
        static private void GenJsLoginAsync(StringBuilder sb, string Name, List<string> ParamsNames, List<string> ParamsTypes)
        {
            string tempsource = @"    %name%Async: function(%params%, before, after, onerror)            
    {                                                       
        api.remote_call_auth_async(OnSuccsess, '%name%',    
                               {%paramsdict%}, Login, Pass, 
                               before, after, onerror);              
    },".Replace("%name%", Name);

            // This produces, for parameters (Login, Pass), "LoginAsync: function(Login, Pass,
            // OnSuccsess, before, after, onerror)" with body {Login:Login, Pass:Pass}.
            var paramlist = ParamsNames.ToList(); paramlist.Add("OnSuccsess");
            string source = tempsource.Replace("%params%", string.Join(", ", paramlist));
            //make paramsdict
            List<string> ParamsList = new List<string>();
            for (int i = 0; i < ParamsNames.Count; i++)
                ParamsList.Add(ParamsNames[i] + ":" + JS_WrapType(ParamsTypes[i], ParamsNames[i]));
            
            source = source.Replace("%paramsdict%", string.Join(", ", ParamsList));

            sb.AppendLine(source);
            sb.AppendLine();
            sb.AppendLine();
        }




       /// <summary>
       /// This is the entry point. It records the service assembly, finds the service contract and
       /// collects every data-contract type reachable from it, then writes the JS in a fixed order.
       /// The typedefs come first, then "api = {" from JS_APIHEAD, then the helper members and one
       /// member per operation, and finally the closing "};" from JS_APITAIL. Every member emitted
       /// in between must end with a comma to stay valid inside that object literal.
       /// </summary>
       static public string Generate(Assembly asm)
       {
           // This static field is shared across calls, so generation is not reentrant. Every
           // helper that calls JS_LocalType depends on it.
           serviceAssembly = asm;
           Type serviceType = null;
           HashSet<Type> contractTypes = new HashSet<Type>();
           // PrepareTypes seeds contractTypes with every [DataContract] type in the assembly,
           // including ones no operation uses, so each of them still gets a typedef.
           PrepareTypes(ref serviceType, contractTypes);
           // With no [ServiceContract] type, or if type loading failed, the result is an empty
           // string rather than a partial script.
           if (serviceType == null)
               return string.Empty;
           // This adds local types reached from operation signatures and their members, including
           // local types without [DataContract].
           GetServiceInOutTypes(serviceType, contractTypes);

           StringBuilder sb = new StringBuilder();
           sb.AppendLine(JS_HEAD);

           // Typedefs come out in HashSet order, which is not guaranteed to be sorted or stable.
           foreach (var cont in contractTypes)
           {
               JS_TypeApi(sb, cont);
           }

          
           // The helper blocks must come after JS_APIHEAD and before JS_APITAIL, because they are
           // members of the api object literal. Each one ends in a comma for the members that
           // follow.
           sb.AppendLine(JS_APIHEAD);
          
           sb.AppendLine(JS_REMOTECALL);
           sb.AppendLine(JS_REMOTECALLAUTH);
           sb.AppendLine(JS_SENDFILE);

           // Only [OperationContract] methods get wrappers, minus the names in ExcludeMethods.
           // Type collection in GetServiceInOutTypes, however, covers every public method,
           // including inherited object members.
           foreach (var method in serviceType.GetMethods())
           {
               // The attribute is looked up on the method as declared on the service type, so a
               // method is skipped unless it carries [OperationContract] there.
               if (Attribute.GetCustomAttribute(method, typeof(OperationContractAttribute)) != null)
               {
                   if(!ExcludeMethods.Contains(method.Name))
                        JS_MethodApi(sb, method);
               }
           }
          
           sb.AppendLine(JS_APITAIL);

           return sb.ToString();
       }


       /// <summary>
       /// For each operation this emits four blocks in fixed order: sync hint, sync wrapper, async
       /// hint, async wrapper. It picks one of three shapes: Login by exact case-sensitive name,
       /// Stream upload, or the JSON call.
       /// </summary>
       static private void JS_MethodApi(StringBuilder sb, MethodInfo mi)
       {
           List<ParameterInfo> ParamsInfo = mi.GetParameters().ToList();
           List<string> ParamsNames = ParamsInfo.Select(pi => pi.Name).ToList();
           List<string> ParamsTypes = ParamsInfo.Select(pi => JS_TypeName(pi.ParameterType)).ToList();
           

           if (ParamsNames.Count == 1 && ParamsTypes[0].StartsWith("wrap_"))
           {               
               FieldInfo[] realparams = ParamsInfo[0].ParameterType.GetFields();
               ParamsNames = realparams.Select(fi => fi.Name).ToList();
               ParamsTypes = realparams.Select(fi => JS_TypeName(fi.FieldType)).ToList();
           }
           // The hint methods rebuild the parameter lists from mi themselves rather than using the
           // lists computed here, so the three wrap_ checks have to stay identical.
           GenJsMethodHint(sb, mi);
           if (mi.Name != "Login")
           {
               // A method is treated as a file upload only when its sole declared parameter is
               // exactly Stream. This is checked on ParamsInfo, not on the possibly flattened
               // ParamsNames.
               if (ParamsInfo.Count == 1 && ParamsInfo[0].ParameterType == typeof(Stream))
                   GenJsFile(sb, mi.Name, ParamsNames, ParamsTypes);
               else
                   GenJsMethod(sb, mi.Name, ParamsNames, ParamsTypes);
           }
           else
               GenJsLogin(sb, mi.Name, ParamsNames, ParamsTypes);

           // The Login, Stream and JSON choice is made again for the async wrapper and must match
           // the choice above, so that both members of a pair use the same transport.
           GenMethodAsyncHint(sb, mi);
           if (mi.Name != "Login")
           {
               if (ParamsInfo.Count == 1 && ParamsInfo[0].ParameterType == typeof(Stream))
                   GenJsFileAsync(sb, mi.Name, ParamsNames, ParamsTypes);
               else
                   GenJsMethodAsync(sb, mi.Name, ParamsNames, ParamsTypes);
           }
           else
               GenJsLoginAsync(sb, mi.Name, ParamsNames, ParamsTypes);
       }

       /// <summary>
       /// Seeds contractTypes with the local types of every return value and parameter, then
       /// recurses through their members. HashSet.Add returning false stops duplicate work.
       /// </summary>
       static private void GetServiceInOutTypes(Type serviceType, HashSet<Type> contractTypes)
       {
           // GetMethods also returns inherited public members such as ToString and GetType. Their
           // framework return types give null from JS_LocalType and add nothing.
           foreach (var method in serviceType.GetMethods())
           {
               // A void return gives null here because typeof(void) belongs to the framework
               // assembly.
               var rtype = JS_LocalType(method.ReturnType);
               if (rtype != null)
                   if (contractTypes.Add(rtype))
                       AddSubtypes(contractTypes, rtype);
               
               foreach (var arg in method.GetParameters())
               {
                   var t = JS_LocalType(arg.ParameterType);
                   if(t != null)
                    if (contractTypes.Add(t))
                        AddSubtypes(contractTypes, t);
               }

           }
       }


       /// <summary>
       /// If several types carry [ServiceContract], the last one enumerated wins. Any exception,
       /// for example from GetTypes when a dependency cannot be loaded, is only logged. In that
       /// case serviceType can stay null and contractTypes may be partly filled.
       /// </summary>
       static private void PrepareTypes(ref Type serviceType, HashSet<Type> contractTypes)
        {
            try
            {
                // GetTypes can throw when some types fail to load. In that case the loop stops at
                // the throw, and only the types handled before it are recorded.
                foreach (var type in serviceAssembly.GetTypes())
                {
                    if (Attribute.GetCustomAttribute(type, typeof(ServiceContractAttribute)) != null)
                        serviceType = type;
                    // This check does not depend on the one above, so a type carrying both
                    // attributes becomes the service type and also gets a typedef.
                    if (Attribute.GetCustomAttribute(type, typeof(DataContractAttribute)) != null)
                        contractTypes.Add(type);
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed; the exception type and stack trace are dropped.
                Console.WriteLine("Generator Error!!! " + ex.Message);
            }
        }
    }
}
