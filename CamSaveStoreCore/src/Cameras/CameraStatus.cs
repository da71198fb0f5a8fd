namespace CamSaveStore.Core.Cameras;

/// <summary>
/// 目前狀態紀錄
/// </summary>
/// <param name="Uid">本機攝影機代號</param>
/// <param name="Host">相機 hostname</param>
/// <param name="State">啟動 / 錄影中 / 待機</param>
/// <param name="Recording">錄影中?</param>
/// <param name="HasPicture">是否有照片可看</param>
/// <param name="BatteryPercent">電池電量百分比</param>
/// <param name="BatteryCharging">正在充電?</param>
/// <param name="Width">畫面寬度 (照片資訊)</param>
/// <param name="Height">畫面高度 (照片資訊)</param>
/// <param name="RecordingSeconds">目前錄影已錄幾秒</param>
/// <param name="AutoBrightness">自動開啟白光?</param>
/// <param name="RecordMode">錄影型式</param>
/// <param name="Motion">移動偵測中?</param>
/// <param name="Live">即時影像</param>
/// <param name="SdSizeMb">SD 卡總容量 MB（-2=未知）</param>
/// <param name="SdFreeMb">SD 卡剩餘容量 MB</param>
/// <param name="SdLoop">循環存檔</param>
/// <param name="SdSound">SD 卡錄影時是否錄音</param>
/// <param name="SdRecording">SD 卡寫入也要錄影</param>
public sealed record CameraStatus(
	string Uid,
	string Host,
	string State,
	bool Recording,
	bool HasPicture,
	int BatteryPercent,
	bool BatteryCharging,
	int Width,
	int Height,
	long RecordingSeconds,
	bool AutoBrightness,
	string RecordMode,
	bool Motion,
	bool Live,
	bool Sound = false,
	bool NightVision = false,
	int SdSizeMb = -2,
	int SdFreeMb = 0,
	bool SdLoop = false,
	bool SdSound = false,
	bool SdRecording = false,
	int NightMode = -1,
	int NightStart = -1,
	int NightEnd = -1,
	bool NightSensor = false);
