/*
 * Lists an assembly's types, keeping those that did load instead of throwing when some fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ElneNia.SoltaRo.Plugin.Common.Utils.Serialization
{
	public static class ReflectionExtensions
	{
		public static IEnumerable<Type>
		GetLoadableTypes (
			this Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}
	}
}
