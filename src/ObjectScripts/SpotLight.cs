/*
 * A point light subclass that adds no members of its own.
 */
namespace Game.ObjectScripts
{
	public class SpotLight : PointLight
	{
    }
}
