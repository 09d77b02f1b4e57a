// Stand-in for the host framework: namespaces that the project's files name in using lines and
// whose types the project doesn't call, or whose types live elsewhere here (Hyena 0.5 holds
// Banshee.Base's SafeUri, Paths and ThreadAssist, for example).
namespace Banshee.Base { }
namespace Banshee.Cddb { }
namespace Banshee.Collection.Indexer { }
namespace Banshee.Configuration.Schema { }
namespace Banshee.Data { }
namespace Banshee.Kernel { }
namespace Banshee.MediaProfiles { }
namespace Banshee.Networking { }
namespace Banshee.PlatformServices { }
namespace Banshee.Services { }
namespace Banshee.WebBrowser { }
namespace Hyena.Services { }
namespace Hyena.Services.Base { }
namespace Hyena.Xml { }
namespace Banshee.Widgets { }
namespace Banshee.Playlists { }
namespace Banshee.Playlists.Formats { }
namespace Banshee.Query { }
namespace Banshee.Bookmarks { }
namespace Banshee.Streaming { }
namespace Banshee.Hardware { }
namespace Banshee.Gui.Widgets { }
