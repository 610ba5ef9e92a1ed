// Namespaces that files of this library import but from which they use no type: the types they
// would carry stand elsewhere (task interfaces and bases in ElneNia.TM1.REST.Server.RESTUtils,
// the admin host client in ElneNia.TM1.REST.AdminHost, the name comparer in
// ElneNia.Toolkit.Utils). Declared here so the imports resolve.
namespace ElneNia.TM1.REST.Server.RESTTasks.GetTasks { }
namespace ElneNia.TM1.REST.Server.RESTTasks.PostTasks { }
namespace ElneNia.TM1.REST.Server.RESTTasks.PatchTasks { }
namespace ElneNia.TM1.REST.Server.RESTTasks.DeleteTasks { }
namespace ElneNia.TM1.REST.Server.RESTResponse { }
namespace ElneNia.TM1.REST.Server.RESTUtils.JSONToken { }
namespace ElneNia.TM1.REST.Server.RESTUtils.Clients { }
namespace ElneNia.TM1.REST.Server.Interfaces { }
namespace ElneNia.TM1.REST.Client { }
namespace TM1REST.Server { }
namespace ElneNia.TM1.REST.AdminHost.RESTUtils { }
namespace ElneNia.TM1.REST.AdminHost.Models { }
namespace ElneNia.TM1.REST.AdminHost.Utils { }
namespace ElneNia.TM1.REST.AdminHost.Contracts { }
namespace ElneNia.TM1.REST.AdminHost.Base { }
namespace ElneNia.Toolkit { }
namespace ElneNia.Toolkit.Extensions { }
namespace ElneNia.Toolkit.Serialization { }
namespace ElneNia.Toolkit.Serialization.Converters { }
namespace ElneNia.HttpRecorder { }
