/*
 * Declares an empty type with no members or behaviour.
 */
namespace Koercitimeter.Model
{
	public class CDataCollector
	{
	}
}
