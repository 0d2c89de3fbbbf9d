// Stand-in for the Windows Phone Toolkit's TransitionFrame (served by no registry here), compiled by
// the phone project only: a plain frame, with no animated page transitions.
namespace Microsoft.Phone.Controls
{
	public class TransitionFrame : PhoneApplicationFrame
	{
	}
}
