namespace ObreVia.Direct;

public enum UpdateStatus
{
	UpToDate,
	Available,
	Offline,
	Failed,
}
