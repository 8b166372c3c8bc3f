/*
 * Remoting service through which client processes file an AdvertiseClient in the shared static
 * table under a key, and later read back the notification data the server has put into that
 * client's m_cObjIn.
 */
using System;
using System.Collections;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods
{
	/// <summary>
	/// クライアント登録のリモーティングサービス (RegistClient, SingleCall)
	/// </summary>
	public class AdvertiseClientParameters : MarshalByRefObject
	{
		/// <summary>
		/// key のリストに client を追加する
		/// </summary>
		public void Regist(string key, AdvertiseClient client)
		{
			lock (SdkDiscoveryBase.m_AdvertiseClientTable.SyncRoot)
			{
				ArrayList list = (ArrayList)SdkDiscoveryBase.m_AdvertiseClientTable[key];
				if (list == null)
					list = new ArrayList();
				// Duplicates are not checked, so registering one id twice under a key adds a
				// second entry, and GetObjIn returns the first match in list order.
				list.Add(client);
				SdkDiscoveryBase.m_AdvertiseClientTable[key] = list;
			}
		}

		/// <summary>
		/// key, id のクライアントに今通知している m_cObjIn。なければ null
		/// </summary>
		public object[] GetObjIn(string key, string id)
		{
			ArrayList list = (ArrayList)SdkDiscoveryBase.m_AdvertiseClientTable[key];
			if (list != null)
			{
				foreach (AdvertiseClient client in list)
				{
					if (client.m_cId == id)
						return client.m_cObjIn;
				}
			}
			return null;
		}
	}
}
