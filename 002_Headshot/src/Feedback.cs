/*
 * Lists eight feedback values, from LEFT and CENTER to CANTSEE and NOTHING.
 */
namespace Headshot
{
	public enum Feedback
	{
		LEFT,
		RIGHT,
		UP,
		DOWN,
		CENTER,
		CANTSEE,
		THEREYOUARE,
		NOTHING
	}
}
