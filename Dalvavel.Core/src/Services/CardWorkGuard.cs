using System;
using System.Collections.Concurrent;

namespace Dalvavel.Core.Services;

/// <summary>카드 문자(D:\)별 "지금 작업 중" 표식 — 설치 내내 켜 둠. 표식은 카운터라 겹쳐 켜도 지장이 없고,
/// 다른 살피기는 표식이 선 카드에서 손을 뗀다.</summary>
public static class CardWorkGuard
{
    private static readonly ConcurrentDictionary<char, int> _busy = new();

    public static IDisposable Enter(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        // Counts nested entries per letter, so the card stays busy until every lease is disposed.
        _busy.AddOrUpdate(letter, 1, (_, n) => n + 1);
        return new Lease(letter);
    }

    public static bool IsBusy(char letter) =>
        _busy.TryGetValue(char.ToUpperInvariant(letter), out int n) && n > 0;

    private static void Leave(char letter) =>
        _busy.AddOrUpdate(letter, 0, (_, n) => Math.Max(0, n - 1));

    private sealed class Lease : IDisposable
    {
        private char _l; private bool _done;
        public Lease(char l) => _l = l;
        /// <summary>
        /// A second Dispose does nothing, so one lease never decrements twice.
        /// </summary>
        public void Dispose() { if (_done) return; _done = true; CardWorkGuard.Leave(_l); }
    }
}
