/// <summary>
/// Which of a key's three bindings is meant (the iKeycode of KeyMapping.KcForKey).
/// </summary>
public static class IK
{
	public const int Primary = 0;
	public const int Secondary = 1;
	public const int Tertiary = 2;
}
