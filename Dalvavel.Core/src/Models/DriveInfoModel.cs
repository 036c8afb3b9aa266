using System;

namespace Dalvavel.Core.Models
{
    /// <summary>
    /// Also serves as a combo box item, since ToString returns DisplayName, for example "D: [USB]
    /// (3.2 GB 남음 / 전체 15.0 GB)".
    /// </summary>
    public class DriveInfoModel
    {
        public string DriveLetter { get; set; } = string.Empty;      // 예: "D:\"
        public string VolumeLabel { get; set; } = string.Empty;      // 예: "USB_STORAGE" 또는 레이블 없는 경우 공백
        public string FileSystem { get; set; } = string.Empty;       // 예: NTFS, exFAT, FAT32
        public long TotalSizeBytes { get; set; }                     // 전체 바이트 크기
        public long FreeSizeBytes { get; set; }                      // 잔여 바이트 크기
        public bool IsRemovable { get; set; }                       // 이동식 디스크 여부 (USB 등)
        public bool IsReady { get; set; }                            // 드라이브 준비 상태
        public string PhysicalDevice { get; set; } = string.Empty;    // 예: "\\.\PHYSICALDRIVE2"

        // UI 바인딩 및 표시를 위한 계산 속성
        public string TotalSizeFormatted => $"{(TotalSizeBytes / (1024.0 * 1024.0 * 1024.0)):F1} GB";
        /// <summary>
        /// Like the total, uses 1024³ bytes per GB with one decimal, so 16,106,127,360 bytes shows
        /// "15.0 GB".
        /// </summary>
        public string FreeSizeFormatted => $"{(FreeSizeBytes / (1024.0 * 1024.0 * 1024.0)):F1} GB";

        // UI 콤보박스 노출용 가독성 좋은 형식
        public string DisplayName => $"{DriveLetter.TrimEnd('\\')} [{VolumeLabel}] ({FreeSizeFormatted} 남음 / 전체 {TotalSizeFormatted})";

        // 콤보박스 아이템으로 표시될 때의 텍스트 오버라이드
        public override string ToString() => DisplayName;
    }
}
