/*
 * Starts the self-hosted web service and resolves assemblies embedded as resources. Run reads
 * config.xml beside the assembly and loads the license. It then builds and opens the
 * WebServiceHost with plugin static files and endpoint behaviors, and starts the RFID readers and
 * the events flow. InitResolver loads every embedded DLL, including nested ones, into a name-keyed
 * map. That map then answers AssemblyResolve requests.
 */
using BRIVONEX.Settings;
using ServiceCore.Core;
using ServiceCore;
using ServiceCore.EventCore;
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Collections.Generic;
using System.Reflection;

namespace ServiceCore
{
	static class CoreService
	{

		static WebServiceHost host;

		public static BRIVONEX.Settings.ISettingsHolder settings = null;


		public static RfidNavigator.ReaderProcessor readers;
		public static EventsFlowProcessor eventsflow;
		public static PluginsContainer plugins;
		

		public static RfidNavigator.LogsHolder mainlog;



		public static LicenseData lic;

		public static void InitSettings()
		{
			// Returns early once settings exist, so the call from Run keeps settings loaded
			// earlier.
			if (settings != null) return;
			settings = new SettingsHolder(Console.WriteLine, new FileSettings(Path.Combine(Program.AssemblyPath, "config.xml")));
			ServiceCore.Auth.Store.DB.ConnStr = settings.Get<string>("ConnectionString", "XML");
			// A connection string equal to "XML", which is also the default, switches the auth
			// store to XML mode.
			ServiceCore.Auth.Store.DB.IsXmlMode = ServiceCore.Auth.Store.DB.ConnStr == "XML";
			ServiceCore.Auth.Store.DB.XmlLogin = settings.Get<string>("XmlLogin", "admin");
			ServiceCore.Auth.Store.DB.XmlPass = settings.Get<string>("XmlPass", "root");
			string addr = settings.Get<string>("Address", "http://0.0.0.0:8000/");
            ServiceWorkerHost.StaticInFs = settings.Get<bool>("StaticInFs", false);
            ServiceWorkerHost.StaticInFsPath = settings.Get<string>("StaticInFsPath", @"..\..\Res\static");
            string serviceName = settings.Get<string>("ServiceName", "WebServiceSelfHosted");
			string AppId = settings.Get<string>("AppID", "");
			settings.Update();

		}

		public static void Run()
		{
			// Created before settings are loaded so that OnLog has a log to write to.
			mainlog = new RfidNavigator.LogsHolder(100);
			InitSettings();
			


			// A repeated Run returns here while the host is open; Stop clears host so Run can
			// start again.
			if (host != null) return;


			// On a failed load a new LicenseData is used, and its IsLic is passed to both
			// processors.
			if (LicenseProcessor.LoadLicFile(Path.Combine(Program.AssemblyPath, "license.lic"), out lic))
				Console.WriteLine("License OK");
			else
			{
				Console.WriteLine("License Error");
				lic = new LicenseData();
			}


			PrepareHost(new Uri(settings.Get<string>("Address", "http://0.0.0.0:8000/")), new Uri(settings.Get<string>("Address", "http://0.0.0.0:8000/") + "api.svc/"));
			host.Open();
			readers = new RfidNavigator.ReaderProcessor(settings,
				OnLog, lic.IsLic);
			eventsflow = new EventsFlowProcessor(settings, OnLog, lic.IsLic);

			mainlog.Add("Directory " + Environment.CurrentDirectory);
            readers.StartAll();

		}

		/// <summary>
		/// Passed as the log callback to readers, the events flow and the plugins, so their
		/// messages reach both the console and mainlog.
		/// </summary>
		public static void OnLog(string Log){
			Console.WriteLine(Log);
			mainlog.Add(Log);
		}

		static void PrepareHost(Uri baseAddressStatic, Uri baseAddressDynamic)
		{

			Console.WriteLine("Static: " + baseAddressStatic + Environment.NewLine + "Dynamic: " + baseAddressDynamic);
            // Must run before the plugins register their static files into
            // ServiceWorkerHost.files.
            ServiceWorkerHost.initStatic();

			plugins = new PluginsContainer(OnLog);
			plugins.LoadPlugins();
			plugins.RegPluginsStatic(ServiceWorkerHost.files);
			
			host = new WebServiceHost(typeof(ServiceWorkerHost));
			host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = false;
			var webBehaviour = new WebHttpBehaviorJsonErrors() { FaultExceptionEnabled = true };

			var check = new EndpointBehaviourLoginCheck();




			var staticBinding = new WebHttpBinding() { AllowCookies = true, MaxReceivedMessageSize = 100000000 };
			var endpoint = host.AddServiceEndpoint(typeof(ServiceWorkerHost), staticBinding, baseAddressStatic);


			endpoint.Behaviors.Add(check);
			endpoint.Behaviors.Add(webBehaviour);

		}

		public static void Stop()
		{
			// Returns early if Run never opened a host or Stop already ran; readers stop only
			// after the host is closed.
			if (host == null) return;
			host.Close();
			host = null;
			readers.StopAll();
		}


		/// <summary>
		/// Maps an assembly's simple name to the assembly loaded from embedded bytes.
		/// </summary>
		public static Dictionary<string, Assembly> resolved = new Dictionary<string, Assembly>();

		public static void InitResolver()
		{
			LoadSubasms(Assembly.GetExecutingAssembly());
			AppDomain.CurrentDomain.AssemblyResolve += ResolverAll;
		}

		public static Assembly ResolverAll(object sender, ResolveEventArgs args)
		{
			var name = args.Name.Split(',')[0];
			Assembly found;
			return resolved.TryGetValue(name, out found) ? found : null;
		}

		public static void LoadSubasms(Assembly pluginAssembly)
		{
			// внедренные длл плагина
			foreach (var rs in pluginAssembly.GetManifestResourceNames())
			{
				if (!rs.Contains(".Res.") || !rs.EndsWith(".dll"))
					continue;
				// A resource "Plugin.Res.Foo.dll" gives the key "Foo".
				var subasmname = rs.Substring(rs.IndexOf(".Res.")+5).Replace(".dll", "");
				// For duplicate names the first assembly loaded is kept.
				if (resolved.ContainsKey(subasmname))
					continue;
				Console.WriteLine("assembly inside: " + subasmname);
				resolved[subasmname] = LoadSubAsm(pluginAssembly, rs);
			}
		}

		static Assembly LoadSubAsm(Assembly pluginAssembly, string path)
		{
			byte[] bytes;
			using (Stream stream = pluginAssembly.GetManifestResourceStream(path))
			using (var copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				bytes = copy.ToArray();
			}
			Assembly subAssembly = Assembly.Load(bytes);
			// Nested embedded DLLs are registered before the outer assembly's own entry.
			LoadSubasms(subAssembly);
			return subAssembly;
		}
	}
}
