/*
 * Enums for the source a JM5 path reads from and the device platform; Mobile and android alias
 * Android.
 */
namespace SYREVIA.Core.Shared
{
	public enum JM5PathSource
	{
		None = 0,
		Data = 1,
		LocalData = 2,
		Variable = 3,
		PersistedVariable = 4,
	}

	public enum PlatformDeviceType
	{
		Unknown = 0,
		Android = 1,
		iOS = 2,
		DeviceTypeMS = 3,
		Mobile = Android,
		android = Android
	}

}
