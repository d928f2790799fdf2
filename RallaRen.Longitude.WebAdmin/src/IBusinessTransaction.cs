/// <summary>
/// Contract for a setup task that runs through Start and is undone through Rollback.
/// </summary>
public interface IBusinessTransaction
{
	void Start();
	void Rollback();
}
