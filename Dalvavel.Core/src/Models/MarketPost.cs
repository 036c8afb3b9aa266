/*
 * Describes one listing on the branch-to-branch used goods board and turns its numeric PriceType
 * and Status codes into display text. Categories and Conditions are shared option lists. Category
 * and Condition hold free strings and are not checked against them.
 */
using System;

namespace Dalvavel.Core.Models
{
    /// <summary>앱 내 지점간 중고거래 게시글 (목록에는 썸네일만).</summary>
    public sealed class MarketPost
    {
        public static readonly string[] Categories = { "네비게이션", "블랙박스", "자동차용품", "매장사고팔기", "기타" };
        public static readonly string[] Conditions = { "새것", "거의 새것", "사용감 있음", "고장·부품용" };

        public int Id { get; set; }
        public string Category { get; set; } = "기타";
        public string Title { get; set; } = "";
        public string Condition { get; set; } = "";
        public string Body { get; set; } = "";
        public int Price { get; set; }
        /// <summary>0=금액 고정 1=협의 2=무료나눔</summary>
        public int PriceType { get; set; }
        /// <summary>0=판매중 1=예약중 2=판매완료</summary>
        public int Status { get; set; }
        public string BranchId { get; set; } = "";
        public string ShopName { get; set; } = "";
        public string Region { get; set; } = "";
        public string Phone { get; set; } = "";
        /// <summary>
        /// Defaults to local time at construction, not UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public int Views { get; set; }
        public int PhotoCount { get; set; }
        public byte[]? Thumb { get; set; }

        /// <summary>
        /// PriceType 2 ignores Price. PriceType 1 shows the amount only when it is above zero. Any
        /// other value is a fixed price, shown in units of 10,000 when evenly divisible: 30000
        /// gives "3만원", 35000 gives "35,000원", and 0 gives "0원".
        /// </summary>
        public string PriceText
        {
            get
            {
                switch (PriceType)
                {
                    case 2: return "무료 나눔";
                    case 1: return Price > 0 ? $"{Price:N0}원 · 협의" : "가격 협의";
                    default: return (Price >= 10000 && Price % 10000 == 0)
                        ? $"{Price / 10000:N0}만원" : $"{Price:N0}원";
                }
            }
        }
        /// <summary>
        /// Any Status other than 1 or 2, including out-of-range values, reads as on sale.
        /// </summary>
        public string StatusText => Status == 1 ? "예약중" : Status == 2 ? "판매완료" : "판매중";
    }
}
