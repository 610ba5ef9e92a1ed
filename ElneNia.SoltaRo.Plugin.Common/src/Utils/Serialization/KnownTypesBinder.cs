/*
 * Restricts Json.NET type names to classes implementing ISerializableType, each written and read
 * under the name its own SerializedName returns rather than its CLR name. Initialize builds the
 * shared JsonSettings around one binder and must run before CloneObject or any other use of
 * JsonSettings. The binder's two dictionaries are filled once in its constructor and only read
 * afterwards. BindToName maps a type to its registered name when writing, and BindToType maps a
 * name back to a type when reading, falling back to UnknownSerializableType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Common.Utils.Serialization
{
	public class UnknownSerializableType :   ISerializableType
	{
		public string SerializedName { get { return "UnknownSerializableType"; } }
	}

	/// <summary>
	/// Raised by BindToName for unregistered types and logged, not thrown, by BindToType.
	/// </summary>
	public class JsonSerializationBinderException : JsonSerializationException
	{
		public JsonSerializationBinderException  ()
		{

		}

		public JsonSerializationBinderException  (String  message)
			: base (message)
		{

		}

		public JsonSerializationBinderException  (String  message, Exception  innerException)
			: base (message, innerException)
		{

		}

		public JsonSerializationBinderException(SerializationInfo info, StreamingContext context)
			: base (info, context)
		{

		}
	}

	/// <summary>
	/// This binder only knows the concrete classes implementing ISerializableType. Those are
	/// collected when the binder is built, from already loaded assemblies whose name contains
	/// "soltaro" in any case. Assemblies loaded later are not seen.
	/// </summary>
	public class KnownTypesBinder : ISerializationBinder
	{
		readonly Dictionary<string, Type> nameToType = new Dictionary<string, Type>();
		readonly Dictionary<Type, string> typeToName = new Dictionary<Type, string>();
		private readonly ILogger _logger;

		public static void
		Initialize(ILogger logger)
		{
			// Replaces the settings on every call, each time with a freshly scanned binder;
			// TypeNameHandling.Auto writes a type name only where the runtime type differs from
			// the declared one.
			JsonSettings = new JsonSerializerSettings
			{
				Formatting = Formatting.Indented,
				TypeNameHandling = TypeNameHandling.Auto,
				DefaultValueHandling = DefaultValueHandling.Include,
				SerializationBinder = new KnownTypesBinder(logger: logger),
			};

		}

		public static T
		CloneObject <T> (
			T obj)
			where T : class
		{
			// Wrapping the object in a List<T> gives it the declared type T, so under Auto a
			// subclass instance gets a type entry and comes back as that subclass rather than as
			// T.
			List<T> cloneList = JsonConvert.DeserializeObject<List<T>>
			(
				JsonConvert.SerializeObject(new List<T> {obj}, JsonSettings), 
				JsonSettings
			);

			return cloneList?.FirstOrDefault();
		}
			
		public static JsonSerializerSettings JsonSettings { get; private set; }

		public KnownTypesBinder(ILogger logger)
		{	
			_logger = logger;
			_logger.LogInformation("Loading Serializable Types");
			//get our serializable type
			Type serialType = typeof(ISerializableType);
			//look at all assemblies
			foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (assembly.GetName().Name.ToLower().Contains("soltaro"))
				{
					_logger.LogInformation(assembly.GetName().Name);
					//get the serializable types
					var serialTypeList = assembly.GetLoadableTypes().Where(
							x =>
									serialType.IsAssignableFrom(x)
									&& x.IsClass == true
									&& x.IsAbstract == false
							).ToList();
					_logger.LogInformation($"{serialTypeList.Count} Types Loaded");
					_logger.LogInformation(serialTypeList.Select(x => x.Name).ToDelimitedList(", "));
					_logger.LogInformation("");
					foreach (Type serializedType in serialTypeList)
					{
						// Needs a public parameterless constructor; a registered class without one
						// makes CreateInstance throw and stops the whole binder from being built.
						ISerializableType serialTypeInstance = Activator.CreateInstance(serializedType) as ISerializableType;
						if (serialTypeInstance != null)
						{
							// If two classes return the same SerializedName, the later one wins
							// here, so both are written under that name but read back as the later
							// class.
							this.nameToType[serialTypeInstance.SerializedName] = serializedType;
							this.typeToName[serializedType] = serialTypeInstance.SerializedName;
						}
					}
				}
			}
		}

		public Type BindToType(string assemblyName, string typeName)
		{

			if (this.nameToType.TryGetValue(typeName, out Type type))
				return type;
			//on very first instance of new plugin, serialized job processing metadata isn't there yet
			//so we just have to ignore to get it up and going
			if (typeName == "JobDataCollectionMetadata")
				return typeof(UnknownSerializableType);
			// The error is logged rather than thrown, so reading goes on with the placeholder type
			// in place of the unknown entry.
			_logger.LogError(
				new JsonSerializationBinderException($"Unknown type in serialized file {typeName} {assemblyName}. {typeName} should implement ISerializableType"),
				"Binding Error");
			return typeof(UnknownSerializableType);
	    }

		public void BindToName(Type serializedType, out string assemblyName, out string typeName)
		{
            if (!this.typeToName.TryGetValue(serializedType, out typeName))
                throw new JsonSerializationBinderException($"Missing binder name for serializable type {serializedType.Name}. {serializedType.Name} should implement ISerializableType");
            // A null assembly name makes Json.NET write the bare registered name, and that bare
            // name is what BindToType receives back.
            assemblyName = null;
		}
	}
}
