// Stand-in for Steamworks.NET's ids, result codes and callback structs that the game names.
namespace Steamworks
{
	public struct AppId_t
	{
		public uint m_AppId;

		public AppId_t(uint value)
		{
			m_AppId = value;
		}

		public override string ToString()
		{
			return m_AppId.ToString();
		}
	}

	public struct CSteamID
	{
		public ulong m_SteamID;

		public CSteamID(ulong value)
		{
			m_SteamID = value;
		}

		public override string ToString()
		{
			return m_SteamID.ToString();
		}
	}

	public enum EResult
	{
		k_EResultOK = 1
	}

	public enum EOverlayToStoreFlag
	{
		k_EOverlayToStoreFlag_None = 0
	}

	public struct UserStatsReceived_t
	{
		public EResult m_eResult;
	}

	public struct UserStatsStored_t
	{
		public EResult m_eResult;
	}

	public struct GameOverlayActivated_t
	{
		// Nonzero while the overlay shows.
		public byte m_bActive;
	}

	public struct DlcInstalled_t
	{
	}
}
