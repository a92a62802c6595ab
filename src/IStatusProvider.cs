/// <summary>
/// Contract for reporting readiness, returning a status object of unspecified type, and resetting.
/// </summary>
internal interface IStatusProvider
{
	bool IsReady();

	object GetStatus();

	void Reset();
}
