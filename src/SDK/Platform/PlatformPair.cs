/*
 * Holds a key and type-name pair, and builds a paired object by reflection from a domain name
 * joined to a fixed prefix.
 */
using System;
using System.Reflection;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// Key and object name pairing used to create paired objects by their type name
	/// </summary>
	public class PlatformPair
	{
		private string _key;
		private string _object;

		public PlatformPair(string key, string objectName)
		{
			Key = key;
			Object = objectName;
		}

		public string Key { get { return _key; } set { _key = value; } }

		public string Object { get { return _object; } set { _object = value; } }

		/// <summary>
		/// Looks up the paired type by name, first directly and then across the loaded assemblies, and creates it...
		/// </summary>
		/// <param name="domain"></param>
		/// <param name="owner"></param>
		/// <param name="device"></param>
		/// <param name="testing"></param>
		/// <returns></returns>
		public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false)
		{
			var name = av.my(-52962017) + domain;

			// A name without an assembly qualifier is searched only in the calling assembly and
			// mscorlib, so every loaded assembly is tried next and the first match wins.
			var type = Type.GetType(name);

			if (type != null)
				return Activator.CreateInstance(type, new object[] { owner, device, testing });

			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = assembly.GetType(name);

				if (type != null)
					break;
			}

			// The type needs a public constructor taking owner, device and testing. If no type is
			// found the result is null, but a type without that constructor makes CreateInstance
			// throw.
			if (type != null)
				return Activator.CreateInstance(type, new object[] { owner, device, testing });

			return null;
		}
	}
}
