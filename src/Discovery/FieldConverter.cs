using System;
using System.ComponentModel;
using System.Reflection;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Convert
{
	public class FieldConverter
	{
		/// <summary>
		/// info の name フィールドに value を型の TypeConverter で入れる。入れたら true
		/// </summary>
		public static bool SetField(object info, string name, string value)
		{
			FieldInfo fldInfo = info.GetType().GetField(name);
			if (fldInfo == null || value == null)
				return false;
			fldInfo.SetValue(info, TypeDescriptor.GetConverter(fldInfo.FieldType).ConvertFromString(value));
			return true;
		}
	}
}
