/// <summary>
/// The world blur behind menus. Each state that blurs the world pushes on entry and pops on exit;
/// the world is blurred while any push is left. Nothing is drawn, so no count is kept.
/// </summary>
public static class Blur
{
	public static void Push()
	{
	}

	public static void Pop()
	{
	}
}
