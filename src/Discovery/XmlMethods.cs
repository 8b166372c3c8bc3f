using System;
using System.Xml;

namespace DRADEVIO.OpenApiSDK.util
{
	public class XmlMethods
	{
		/// <summary>
		/// xml の中で最初の name 要素を XML 文字列で返す。なければ null
		/// </summary>
		public static string GetXmlString(string xml, string name)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);
				XmlNodeList nodes = doc.GetElementsByTagName(name);
				return nodes.Count > 0 ? nodes[0].OuterXml : null;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
