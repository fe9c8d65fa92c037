/*
 * Decides whether the current database is quiet enough to run now. It reads live session counts,
 * can log them as a sample, and rejects any blocking. Otherwise it checks the current hour against
 * the seven-day sample history, or against a fixed early-morning window when there is too little
 * history.
 */
using EvveVik.Application.LegacySql;

using System.Globalization;

namespace EvveVik.App;

public sealed partial class ProductDataCenterService
{
    /// <summary>
    /// Only reorders arguments for the shared check; the token may be omitted.
    /// </summary>
    private Task<bool> IsDatabaseQuietAsync(SqlConnection cn, bool saveSample, CancellationToken token = default) => PreflightDataCentreLoadAsync(cn, token, saveSample);

    private async Task<bool> PreflightDataCentreLoadAsync(SqlConnection cn, CancellationToken token, bool saveSample)
    {
        DatabaseLoad load;
        // The columns count other sessions on this database, those of them neither sleeping nor
        // background, and blocked sessions; only the first two exclude the own session via @@SPID.
        await using (var command = new SqlCommand(@"SELECT ISNULL(SUM(CASE WHEN dbid=DB_ID() AND spid<>@@SPID THEN 1 ELSE 0 END),0),ISNULL(SUM(CASE WHEN dbid=DB_ID() AND spid<>@@SPID AND status NOT IN ('sleeping','background') THEN 1 ELSE 0 END),0),ISNULL(SUM(CASE WHEN dbid=DB_ID() AND blocked<>0 THEN 1 ELSE 0 END),0) FROM master.dbo.sysprocesses WITH(NOLOCK)", cn, null)
        { CommandTimeout = 8 })
        {
            await using var reader = await command.ExecuteReaderAsync(token);
            // No result row is treated as not quiet.
            if (!await reader.ReadAsync(token)) return false;
            load = new DatabaseLoad(Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture), Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture), Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture));
        }
        if (saveSample)
        {
            // Inserts at most one sample per machine every five minutes and, in the same batch,
            // deletes samples older than fourteen days.
            await using (var command = new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM JWProductCenterLoadSample WHERE SampledAt>DATEADD(minute,-5,GETDATE()) AND MachineName=@machine) INSERT INTO JWProductCenterLoadSample(SampledAt,ConnectionCount,ActiveCount,BlockedCount,MachineName) VALUES(GETDATE(),@connections,@active,@blocked,@machine); DELETE FROM JWProductCenterLoadSample WHERE SampledAt<DATEADD(day,-14,GETDATE())", cn, null) { CommandTimeout = 8 })
            {
                command.Parameters.AddWithValue("@connections", load.Connections); command.Parameters.AddWithValue("@active", load.Active); command.Parameters.AddWithValue("@blocked", load.Blocked); command.Parameters.AddWithValue("@machine", Environment.MachineName);
                await command.ExecuteNonQueryAsync(token);
            }
        }
        // Example: one other active session still passes; two active sessions, or any blocked one,
        // mean busy.
        if (load.Blocked > 0 || load.Active > 1) return false;
        int sampleCount;
        await using (var command = new SqlCommand("SELECT COUNT(*) FROM JWProductCenterLoadSample WITH(NOLOCK) WHERE SampledAt>=DATEADD(day,-7,GETDATE())", cn, null) { CommandTimeout = 8 })
        {
            sampleCount = Convert.ToInt32(await command.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
        }
        // With fewer than 24 samples in seven days, only local hours 0 through 6 count as quiet.
        if (sampleCount < 24)
        {
            var currentHour = DateTime.Now.Hour;
            return currentHour is >= 0 and <= 6;
        }
        // Ranks hours by average active count, then average connections, then hour number, keeps
        // six, and returns true only if the current local hour is one of them.
        await using (var command = new SqlCommand(@"SELECT TOP 6 DATEPART(hour,SampledAt) HourNo FROM JWProductCenterLoadSample WITH(NOLOCK) WHERE SampledAt>=DATEADD(day,-7,GETDATE()) GROUP BY DATEPART(hour,SampledAt) ORDER BY AVG(CONVERT(float,ActiveCount)),AVG(CONVERT(float,ConnectionCount)),DATEPART(hour,SampledAt)", cn, null) { CommandTimeout = 8 })
        {
            await using var quietReader = await command.ExecuteReaderAsync(token);
            while (await quietReader.ReadAsync(token)) if (Convert.ToInt32(quietReader.GetValue(0), CultureInfo.InvariantCulture) == DateTime.Now.Hour) return true;
            return false;
        }
    }
}
