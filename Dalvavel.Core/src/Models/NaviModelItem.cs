/*
 * Describes one navigation model record and classifies it from its raw text columns. AppPath is
 * read three ways by prefix: as a vendor site URL, an OEM update deep link or an INAVI ticket.
 * Each getter returns null when its pattern does not match. Because the prefixes differ, at most
 * one of the three is non-null. ModelIndex and Id drive the discontinued and INAVI 3D flags.
 * CategoryName is mapped from Category unless a name has been assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvavel.Core.Models
{
    public class NaviModelItem
    {
        public string Id { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string ModelGubun { get; set; } = string.Empty;
        public string MemorySize { get; set; } = "16GB";
        public string Etc { get; set; } = "";
        public string Inavi3dDonorCode { get; set; } = "";
        public string Description { get; set; } = string.Empty;
        
        /// <summary>
        /// Once set, even to an empty string, this override wins over the enum mapping; assigning
        /// null restores the mapping.
        /// </summary>
        private string? _customCategoryName = null;
        public VendorCategory Category { get; set; }
        public string CategoryName 
        { 
            // Enum values without a case, such as FineDrive, Other and every member declared after
            // Other, fall back to "기타".
            get => _customCategoryName ?? Category switch
            {
                VendorCategory.Hyundai => "현대자동차",
                VendorCategory.Kia => "기아자동차",
                VendorCategory.Genesis => "제네시스",
                VendorCategory.HyundaiKia => "현대/기아 순정",
                VendorCategory.Inavi => "아이나비 (INAVI)",
                VendorCategory.GiniMappy => "지니 / 맵피",
                VendorCategory.Atlan => "아틀란 (ATLAN)",
                VendorCategory.Tmap => "TMAP / 스마트",
                _ => "기타"
            };
            set => _customCategoryName = value;
        }

        /// <summary>아이나비3D 판별에 쓰는 시리얼 접두어 목록.</summary>
        public List<string>? Inavi3dSerialPrefixes { get; set; }
        public string MapVersion { get; set; } = "2026.08 최신맵";
        public string DownloadUrl { get; set; } = string.Empty;
        
        // 원본 DB의 7개 속성
        public string RegId { get; set; } = string.Empty;
        public string RegInfo { get; set; } = string.Empty;
        public string ModelIndex { get; set; } = string.Empty;
        public string ModelSystem { get; set; } = string.Empty;
        public string MemoryVer { get; set; } = string.Empty;
        public string Down04 { get; set; } = string.Empty;
        public string AppPath { get; set; } = string.Empty;

        /// <summary>
        /// ModelSystem이 "vendorzip"이면 벤더 사이트에서 맵을 받는 상품이다.
        /// 사이트 주소(HTTP URL)는 AppPath에 있다.
        /// </summary>
        public bool IsVendorZipMap => string.Equals(ModelSystem.Trim(), "vendorzip", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Any trimmed AppPath starting with "http" in any case, including https links, is
        /// returned; anything else gives null.
        /// </summary>
        public string? VendorSiteUrl
        {
            get
            {
                var value = AppPath.Trim();
                return value.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? value : null;
            }
        }

        /// <summary>
        /// AppPath가 OEM 앱의 업데이트 딥링크("com."으로 시작하고 ".update.nau://"를 포함)이면 그 값.
        /// </summary>
        public string? OemDeepLink
        {
            get
            {
                var value = AppPath.Trim();
                return value.StartsWith("com.", StringComparison.OrdinalIgnoreCase)
                    && value.Contains(".update.nau://", StringComparison.OrdinalIgnoreCase)
                    ? value : null;
            }
        }

        /// <summary>
        /// AppPath가 아이나비 인증 티켓("twauthmanager:" 또는 "twauthcntd:"로 시작)이면 그 값.
        /// </summary>
        public string? InaviTicket
        {
            get
            {
                // Either of the two prefixes is enough, matched in any case after trimming.
                var value = AppPath.Trim();
                return value.StartsWith("twauthmanager:", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("twauthcntd:", StringComparison.OrdinalIgnoreCase)
                    ? value : null;
            }
        }

        /// <summary>
        /// Only the exact word "end" marks a model discontinued, and "enddown" does not.
        /// IsDiscontinued and IsEndButDownloadable are therefore never both true.
        /// </summary>
        public bool IsDiscontinued => string.Equals(ModelIndex.Trim(), "end", StringComparison.OrdinalIgnoreCase);

        public bool IsEndButDownloadable =>
            string.Equals(ModelIndex.Trim(), "enddown", StringComparison.OrdinalIgnoreCase)
            || ModelIndex.Trim() == "아이나비3D";
        
        /// <summary>
        /// Matches either the fixed Id, compared exactly with no trimming, or ModelIndex "아이나비3D".
        /// The ModelIndex case also makes IsEndButDownloadable true.
        /// </summary>
        public bool IsInavi3dRegistered =>
            Id == "product_2012_3d"
            || ModelIndex.Trim() == "아이나비3D";
        
        // 콤보박스 노출 텍스트
        public string DisplayText => $"[{CategoryName}] {ModelName} ({MemorySize})";
    }

    /// <summary>
    /// Members take implicit values in declaration order from zero. Inserting a member in the
    /// middle shifts the number of every later member.
    /// </summary>
    public enum VendorCategory
    {
        Hyundai,
        Kia,
        Genesis,
        HyundaiKia,
        Inavi,
        GiniMappy,
        Atlan,
        FineDrive,
        Tmap,
        Other,
        // 카드 기록과 화면이 쓰는 세부 갈래
        HdAll3D, KiaAll3D, GenAll3D, Commercial,
        HyundaiOem, KiaOem, Oem, OemHyundai, OemGenesis, OemKiaGenesis, Agidriver, AwmStandV6,
        GenuineHyundai, GenuineKia, GenuineGenesis, GenuineMulti,
        HyundaiSdProtect, HyundaiSdLocalRepair, KiaSdProtect, GenesisSdProtect,
        Inavi3d, InaviLg, AtlanFine,
        Volkswagen, VWZipUpdate, VWZipAny, VWZipInBase
    }
}
