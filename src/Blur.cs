/// <summary>
/// The world blur behind menus. Each state that blurs the world pushes on entry and pops on exit;
/// the world is blurred while any push is left. Nothing is drawn.
/// </summary>
public static class Blur
{
	static int s_cPush;

	public static void Push()
	{
		s_cPush++;
	}

	// Combat pops one it did not push, so the count stops at zero.
	public static void Pop()
	{
		if (s_cPush > 0)
			s_cPush--;
	}
}
