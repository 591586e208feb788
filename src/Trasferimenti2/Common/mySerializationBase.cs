using System;
using System.Runtime.Serialization;
using System.Reflection;

namespace Trasferimenti2.Common
{
	[Serializable()]
	public class mySerializationBase : ISerializable
	{
		#region Serial
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			FieldInfo[] i = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);

			foreach (FieldInfo fld in i) {
				if (fld.ReflectedType.IsSerializable && (fld.Attributes & FieldAttributes.NotSerialized) == 0) {
					info.AddValue(fld.Name, fld.FieldType.IsEnum ? fld.GetValue(this).ToString() : fld.GetValue(this));
				}
			}

		}

		//Obbligatorio!!!!!!!!!!!!!
		public mySerializationBase(SerializationInfo info, StreamingContext context)
		{
			SerializationInfoEnumerator i = info.GetEnumerator();
			SerializationEntry curr;
			FieldInfo fi;
			while (i.MoveNext()) {
				curr = i.Current;
				fi = GetType().GetField(curr.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
				try {
					if (fi != null) {
						fi.SetValue(this, fi.FieldType.IsEnum ? Enum.Parse(fi.FieldType, info.GetString(curr.Name)) : info.GetValue(curr.Name, fi.FieldType));
					}
				}
				catch{;}
			}
		}
		#endregion SERIAL

		public mySerializationBase()
		{
		}
	}
}
