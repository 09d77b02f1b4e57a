// Stand-in for the host framework's service stack (Banshee.ServiceStack): the service registry,
// the application's events and the client base, written from the project's callers.
using System;
using System.Collections.Generic;

using Hyena;

using Banshee.Database;
using Banshee.Library;
using Banshee.MediaEngine;
using Banshee.Sources;

namespace Banshee.ServiceStack
{
	public interface IService
	{
		string ServiceName { get; }
	}

	// A service that the host creates at startup and initializes once all are registered.
	public interface IExtensionService : IService
	{
		void Initialize ();
	}

	public interface IDelayedInitializeService : IService
	{
		void DelayedInitialize ();
	}

	public delegate void ServiceStartedHandler (ServiceStartedArgs args);

	public class ServiceStartedArgs : EventArgs
	{
		private IService service;

		public ServiceStartedArgs (IService service)
		{
			this.service = service;
		}

		public IService Service {
			get { return service; }
		}
	}

	public static class ServiceManager
	{
		private static Dictionary<string, IService> services = new Dictionary<string, IService> ();
		private static List<IService> ordered = new List<IService> ();
		private static object self_lock = new object ();
		private static bool has_run;

		public static event EventHandler StartupFinished;
		public static event ServiceStartedHandler ServiceStarted;

		public static void RegisterService<T> () where T : IService, new ()
		{
			RegisterService (new T ());
		}

		public static void RegisterService (IService service)
		{
			lock (self_lock) {
				services[service.ServiceName] = service;
				ordered.Add (service);
			}
			if (has_run)
				StartService (service);
			Log.DebugFormat ("Service registered: {0}", service.ServiceName);
			ServiceStartedHandler handler = ServiceStarted;
			if (handler != null)
				handler (new ServiceStartedArgs (service));
		}

		// Creates the framework's own services.
		public static void RegisterDefaultServices ()
		{
			RegisterService (new BansheeDbConnection ());
			RegisterService (new JobSchedulerService ());
			RegisterService (new Banshee.Gui.GtkElementsService ());
			RegisterService (new Banshee.Gui.InterfaceActionService ());
			RegisterService (new Banshee.Collection.Gui.ArtworkManager ());
			RegisterService (new Banshee.Preferences.PreferenceService ());
			SourceManager source_manager = new SourceManager ();
			RegisterService (source_manager);
			source_manager.AddDefaultSources ();
			RegisterService (new PlayerEngineService ());
			RegisterService (new Banshee.PlaybackController.PlaybackControllerService ());
			RegisterService (new LibraryImportManager ());
			RegisterService (new Banshee.Hardware.HardwareManager ());
		}

		// Initializes the registered services, loads the extensions, and ends the startup.
		public static void Run ()
		{
			Banshee.Addins.ExtensionLoader.LoadExtensionServices ();
			List<IService> to_start;
			lock (self_lock) {
				to_start = new List<IService> (ordered);
			}
			foreach (IService service in to_start)
				StartService (service);
			Banshee.Addins.ExtensionLoader.LoadExtensionSources ();
			lock (self_lock) {
				has_run = true;
			}
			foreach (IService service in new List<IService> (ordered)) {
				IDelayedInitializeService delayed = service as IDelayedInitializeService;
				if (delayed != null) {
					try {
						delayed.DelayedInitialize ();
					} catch (Exception e) {
						Log.Exception (e);
					}
				}
			}
			EventHandler handler = StartupFinished;
			if (handler != null)
				handler (null, EventArgs.Empty);
		}

		private static void StartService (IService service)
		{
			IExtensionService extension = service as IExtensionService;
			if (extension == null)
				return;
			try {
				extension.Initialize ();
			} catch (Exception e) {
				Log.Exception (String.Format ("Service {0} failed to initialize", service.ServiceName), e);
			}
		}

		// Disposes every service, the last registered first.
		public static void Shutdown ()
		{
			List<IService> to_stop;
			lock (self_lock) {
				to_stop = new List<IService> (ordered);
				to_stop.Reverse ();
				has_run = false;
			}
			// Each is disposed while the others can still be reached.
			foreach (IService service in to_stop) {
				IDisposable disposable = service as IDisposable;
				if (disposable == null)
					continue;
				try {
					disposable.Dispose ();
				} catch (Exception e) {
					Log.Exception (e);
				}
			}
			lock (self_lock) {
				ordered.Clear ();
				services.Clear ();
			}
		}

		public static bool Contains (string serviceName)
		{
			lock (self_lock) {
				return services.ContainsKey (serviceName);
			}
		}

		public static IService Get (string serviceName)
		{
			lock (self_lock) {
				IService service;
				return services.TryGetValue (serviceName, out service) ? service : null;
			}
		}

		public static T Get<T> (string serviceName) where T : class, IService
		{
			return Get (serviceName) as T;
		}

		public static T Get<T> () where T : class, IService
		{
			lock (self_lock) {
				foreach (IService service in ordered) {
					if (service is T)
						return (T) service;
				}
			}
			return null;
		}

		public static BansheeDbConnection DbConnection {
			get { return Get<BansheeDbConnection> (); }
		}

		public static SourceManager SourceManager {
			get { return Get<SourceManager> (); }
		}

		public static PlayerEngineService PlayerEngine {
			get { return Get<PlayerEngineService> (); }
		}

		public static Banshee.PlaybackController.PlaybackControllerService PlaybackController {
			get { return Get<Banshee.PlaybackController.PlaybackControllerService> (); }
		}

		public static Banshee.Hardware.HardwareManager HardwareManager {
			get { return Get<Banshee.Hardware.HardwareManager> (); }
		}

		public static Hyena.Jobs.Scheduler JobScheduler {
			get {
				JobSchedulerService service = Get<JobSchedulerService> ();
				return service == null ? null : service.Scheduler;
			}
		}
	}

	public class JobSchedulerService : IService
	{
		private Hyena.Jobs.Scheduler scheduler = new Hyena.Jobs.Scheduler ();

		public Hyena.Jobs.Scheduler Scheduler {
			get { return scheduler; }
		}

		string IService.ServiceName {
			get { return "JobScheduler"; }
		}
	}

	public abstract class Client : IDisposable
	{
		public abstract string ClientId { get; }

		public virtual void Dispose ()
		{
		}
	}

	public delegate void ClientStartedHandler (Client client);
	public delegate bool ShutdownRequestHandler ();

	public static class Application
	{
		private static bool shutting_down;

		public static event ClientStartedHandler ClientStarted;
		public static event ShutdownRequestHandler ShutdownRequested;
		public static event System.Action Shutdowned;

		// Asked when the main window is closed; false keeps the program running.
		public static CloseHandler CloseHandler { get; set; }

		internal static void OnClientStarted (Client client)
		{
			ClientStartedHandler handler = ClientStarted;
			if (handler != null)
				handler (client);
		}

		// Ends the program unless a ShutdownRequested handler refuses.
		public static bool Shutdown ()
		{
			if (shutting_down)
				return true;
			ShutdownRequestHandler handler = ShutdownRequested;
			if (handler != null) {
				foreach (ShutdownRequestHandler h in handler.GetInvocationList ()) {
					if (!h ())
						return false;
				}
			}
			shutting_down = true;
			ServiceManager.Shutdown ();
			System.Action done = Shutdowned;
			if (done != null)
				done ();
			return true;
		}

		public static uint RunIdle (IdleHandler handler)
		{
			return GLib.Idle.Add (delegate { return handler (); });
		}
	}

	public delegate bool IdleHandler ();
}
