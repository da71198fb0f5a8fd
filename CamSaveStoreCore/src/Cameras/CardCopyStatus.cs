namespace CamSaveStore.Core.Cameras;

/// <summary>
/// SD 卡複製到本機一事。
/// </summary>
/// <param name="Name">SD 卡上的檔案名稱</param>
/// <param name="Percent">複製到本機的進度 0–100</param>
/// <param name="State">狀態 queued / copying / done / failed / missing</param>
/// <param name="Saved">成功時，儲存到本機的哪個相對路徑</param>
public sealed record CardCopyStatus(
	string Name,
	int Percent,
	string State,
	string Saved);
