namespace BalloonCS
{
	public delegate void DeActivateEventHandler();
}
