/*
 * Declares an empty public class that has no members and no behaviour.
 */
namespace BelteRen
{

	public class INIFunctions
	{
	}
}
