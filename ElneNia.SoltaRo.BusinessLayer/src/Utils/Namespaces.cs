// Namespaces that files of this part import but that hold nothing these files use (the classes
// they use stand elsewhere). Declared here so the imports resolve.
namespace ElneNia.SoltaRo.BusinessLayer.ObjectManager { }
namespace ElneNia.SoltaRo.BusinessLayer.Objects.Client.AttachmentModel { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.FileLogging { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.FormFiles.Extensions { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Toolkit { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Logging.Utils { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.FileServices { }
namespace ElneNia.SoltaRo.Plugin.Common.Utils.Translation { }
namespace ElneNia.SoltaRo.Plugin.Common.Models { }
namespace ElneNia.Utils.Static.Enums { }
