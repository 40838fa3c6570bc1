using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace ShiftLightEngine {

	/*
	 *	ShiftlightDataBinder class
	 *	Purpose: Lets a settings file name only this library's own types, so that loading a file
	 *  from someone else can't create any other type
	 */
	internal class ShiftlightDataBinder : SerializationBinder {
		public override Type BindToType(string assemblyName, string typeName) {
			Assembly settings = typeof(ShiftlightData).Assembly;
			Type type = settings.GetType(typeName);
			if(type == null || new AssemblyName(assemblyName).Name != settings.GetName().Name) {
				throw new SerializationException(String.Format("{0} is not a settings type", typeName));
			}
			return type;
		}
	}
}
