/*
 * Empty abstract base for effects, constructible only from derived classes.
 */
namespace drarinex.shared.Effects
{
	public abstract class BaseEffect
	{
		protected BaseEffect ()
		{
		}
	}
}
