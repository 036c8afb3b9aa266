/*
 * Stores game scores in a SQL Server table and reads leaderboards back from it. SaveAsync inserts
 * one play per call. RankingAsync returns each branch's best play for three time windows, plus the
 * caller's branch best, rank and play count. Both methods open a fresh connection per call and
 * swallow every error. When the server reports the table is absent (error 208), they set the
 * shared TableMissing flag so callers can tell that case from other failures.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 게임 공통 랭킹 — dalvavel_game_score(MSSQL).
/// 게임 코드(game)별로 분리, 지점(branch_id)별 최고점 순위(나는 어디쯤?).
/// 테이블 없으면 조용히 실패(로컬 기록만) — TableMissing 으로 구분.
/// </summary>
public sealed class GameScoreService
{
    private readonly string _cs =
        "Server=db.scoreboard.example;Database=game_db;" +
        "User Id=game_user;Password=<password>;" +
        "TrustServerCertificate=False;Encrypt=True;Connection Timeout=10;";

    /// <summary>
    /// Defines the table that both methods use; its column widths are the limits SaveAsync
    /// truncates values to.
    /// </summary>
    public const string CreateTableSql =
        "CREATE TABLE dalvavel_game_score (\n" +
        "  inx         INT IDENTITY(1,1) PRIMARY KEY,\n" +
        "  game        VARCHAR(32)   NOT NULL,\n" +
        "  branch_id   VARCHAR(50)   NOT NULL,\n" +
        "  branch_name NVARCHAR(100) NOT NULL DEFAULT '',\n" +
        "  score       INT           NOT NULL,\n" +
        "  wave        INT           NOT NULL DEFAULT 0,\n" +
        "  played_at   DATETIME      NOT NULL DEFAULT GETDATE()\n" +
        ");\n" +
        "CREATE INDEX IX_game_score ON dalvavel_game_score (game, score DESC);\n" +
        "CREATE INDEX IX_game_score_branch ON dalvavel_game_score (game, branch_id);";

    /// <summary>
    /// Static, so one instance's result is visible through every instance; any successful save or
    /// ranking load clears it.
    /// </summary>
    public static bool TableMissing { get; private set; }

    public async Task<bool> SaveAsync(string game, string branchId, string branchName,
                                      int score, int wave)
    {
        // Zero or negative scores are rejected without touching the database.
        if (string.IsNullOrWhiteSpace(game) || string.IsNullOrWhiteSpace(branchId) || score <= 0)
            return false;
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "INSERT INTO dalvavel_game_score (game, branch_id, branch_name, score, wave) " +
                "VALUES (@g, @b, @n, @s, @w)", conn) { CommandTimeout = 10 };
            // Values are cut to the column widths so an over-long value is stored truncated rather
            // than failing the insert; a null branch name is saved as an empty string.
            cmd.Parameters.AddWithValue("@g", game.Length > 32 ? game[..32] : game);
            cmd.Parameters.AddWithValue("@b", branchId.Length > 50 ? branchId[..50] : branchId);
            cmd.Parameters.AddWithValue("@n", (branchName ?? "").Length > 100 ? branchName![..100] : (branchName ?? ""));
            cmd.Parameters.AddWithValue("@s", score);
            cmd.Parameters.AddWithValue("@w", wave);
            await cmd.ExecuteNonQueryAsync();
            TableMissing = false;
            return true;
        }
        catch (SqlException ex) when (ex.Number == 208) { TableMissing = true; return false; }
        catch { return false; }
    }

    /// <summary>상위 N 랭킹 + 지점별 최고점(전체/주간/금일) + 내 최고(and 순위/플레이 수)</summary>
    public sealed record Row(string Id, string Name, int Score, int Wave, DateTime At);
    public sealed record Mine(int Best, int Wave, int Rank, int Plays);
    public sealed record Ranking(List<Row> All, List<Row> Week, List<Row> Today, Mine? Me);

    /// <summary>
    /// Lists filled before a failure are still returned, so on error the caller gets whatever was
    /// already read, with Me left null.
    /// </summary>
    public async Task<Ranking> RankingAsync(string game, string branchId, int top = 50)
    {
        var all = new List<Row>();
        var week = new List<Row>();
        var today = new List<Row>();
        Mine? me = null;
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();

            // 지점별 최고 1건
            async Task Load(List<Row> into, string where)
            {
                // ROW_NUMBER keeps one row per branch: its highest score, with ties going to the
                // earliest play. The outer query sorts in that same order and keeps only the first
                // @top rows.
                using var cmd = new SqlCommand(
                    $"SELECT TOP (@top) branch_id, branch_name, score, wave, played_at FROM (" +
                    $"  SELECT branch_id, branch_name, score, wave, played_at, " +
                    $"         ROW_NUMBER() OVER (PARTITION BY branch_id ORDER BY score DESC, played_at ASC) rn " +
                    $"  FROM dalvavel_game_score WHERE game=@g {where}) t WHERE rn=1 " +
                    $"ORDER BY score DESC, played_at ASC", conn) { CommandTimeout = 10 };
                cmd.Parameters.AddWithValue("@top", top);
                cmd.Parameters.AddWithValue("@g", game);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    into.Add(new Row(r.GetString(0), r.GetString(1), r.GetInt32(2),
                                     r.GetInt32(3), r.GetDateTime(4)));
            }
            await Load(all, "");
            // SQL Server day 0 falls on a Monday, so the day count modulo 7 is the number of days
            // since Monday; on a Wednesday it is 2, which puts the cutoff at Monday 00:00 of the
            // current week.
            await Load(week, "AND played_at >= DATEADD(day, -(DATEDIFF(day, 0, GETDATE()) % 7), CAST(GETDATE() AS date))");  // 이번 주(월요일 시작)
            await Load(today, "AND played_at >= CAST(GETDATE() AS date)");

            // 내 지점 best + 전체 순위 + 플레이 수
            if (!string.IsNullOrWhiteSpace(branchId))
            {
                // Returns three result sets, read in order: best score and play count, the wave of
                // that best play, and how many branches have a best above this branch's best.
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(MAX(score),0), COUNT(*) FROM dalvavel_game_score WHERE game=@g AND branch_id=@b;" +
                    "SELECT TOP 1 wave FROM dalvavel_game_score WHERE game=@g AND branch_id=@b ORDER BY score DESC, played_at ASC;" +
                    "SELECT COUNT(*) FROM (SELECT branch_id, MAX(score) s FROM dalvavel_game_score WHERE game=@g GROUP BY branch_id) x " +
                    "WHERE x.s > (SELECT ISNULL(MAX(score),0) FROM dalvavel_game_score WHERE game=@g AND branch_id=@b)", conn) { CommandTimeout = 10 };
                cmd.Parameters.AddWithValue("@g", game);
                cmd.Parameters.AddWithValue("@b", branchId);
                using var r = await cmd.ExecuteReaderAsync();
                int best = 0, plays = 0, wave = 0, higher = 0;
                if (await r.ReadAsync()) { best = r.GetInt32(0); plays = r.GetInt32(1); }
                // The reader must advance to the next result set before each later read, or it
                // would still be on the first result set.
                await r.NextResultAsync();
                if (await r.ReadAsync()) wave = r.GetInt32(0);
                await r.NextResultAsync();
                if (await r.ReadAsync()) higher = r.GetInt32(0);
                // Rank is the number of strictly higher branches plus one, so ties share a rank:
                // bests of 900, 800 and 800 give this 800 branch higher=1 and rank 2. A branch
                // with no plays gets no Mine.
                if (plays > 0) me = new Mine(best, wave, higher + 1, plays);
            }
            TableMissing = false;
        }
        catch (SqlException ex) when (ex.Number == 208) { TableMissing = true; }
        catch { /* 조회 실패 — 빈 목록 */ }
        return new Ranking(all, week, today, me);
    }
}
