/*
 * Lists the .fr3 label format files recorded in the JWToolFileSync manifest and resolves a local
 * path for each. It opens the current connection and returns an empty list if the sync database or
 * its FileManifest table is absent. Otherwise it derives candidate root folders from the shared
 * label program paths and reads the matching manifest rows in path order, turning each into a
 * record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Data.Common;
using System.Security.Principal;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvveVik.Application.LegacySql;
using LegacySqlConnection=EvveVik.Application.LegacySql.SqlConnection;
using LegacySqlTransaction=EvveVik.Application.LegacySql.SqlTransaction;
using LegacySqlCommand=EvveVik.Application.LegacySql.SqlCommand;
using Microsoft.Win32;
using WinFormsDialogResult=System.Windows.Forms.DialogResult;
using WinFormsFolderBrowserDialog=System.Windows.Forms.FolderBrowserDialog;
namespace EvveVik.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public async Task<IReadOnlyList<LabelFormatFileRecord>> GetSharedLabelFormatFilesAsync(CancellationToken token = default)
    {
        await using var connection = await OpenCurrentConnectionAsync(token);
        await using (var syncCheck = new LegacySqlCommand(
            "SELECT CASE WHEN DB_ID(N'JWToolFileSync') IS NOT NULL THEN 1 ELSE 0 END",
            connection, null))
        {
            // The CASE yields only 0 or 1, so anything but 1 means the database is missing and the
            // caller gets an empty list instead of a query error.
            if (Convert.ToInt32(await syncCheck.ExecuteScalarAsync(token)) != 1) return Array.Empty<LabelFormatFileRecord>();
        }
        await using (var tableCheck = new LegacySqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'JWToolFileSync.dbo.FileManifest',N'U') IS NOT NULL THEN 1 ELSE 0 END",
            connection, null))
        {
            if (Convert.ToInt32(await tableCheck.ExecuteScalarAsync(token)) != 1) return Array.Empty<LabelFormatFileRecord>();
        }
        // Program paths are trimmed of spaces and quotes, reduced to their folder, stripped of
        // blank results and deduplicated case-insensitively; for example "\"C:\Label\app.exe\" "
        // becomes C:\Label.
        var roots = (await GetSharedLabelProgramPathsAsync(token))
            .Select(x => Path.GetDirectoryName(x.Trim().Trim('"')))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The extension test lowercases the last four characters after trailing spaces are
        // trimmed, so ".FR3" also matches; deleted rows are excluded.
        await using var command = new LegacySqlCommand("SELECT RelativePath,FileSize,Revision,ModifiedUtc,UpdatedBy FROM JWToolFileSync.dbo.FileManifest WHERE ProductKey='SOLNETIX_LABEL_PRINT' AND Deleted=0 AND LOWER(RIGHT(RTRIM(RelativePath),4))='.fr3' ORDER BY RelativePath", connection, null);
        await using var reader = await command.ExecuteReaderAsync(token);
        var records = new List<LabelFormatFileRecord>();
        while (await reader.ReadAsync(token))
        {
            var relative = Convert.ToString(reader.GetValue(0))?.Trim() ?? string.Empty;
            // Manifest paths use forward slashes. The first root holding an existing file wins,
            // else the first root's path is used even if missing, else empty when there are no
            // roots: "a/b.fr3" found only under D:\Y gives D:\Y\a\b.fr3.
            var localPath = roots.Select(root => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))).FirstOrDefault(File.Exists) ?? (roots.Length == 0 ? string.Empty : Path.Combine(roots[0], relative.Replace('/', Path.DirectorySeparatorChar)));
            records.Add(new LabelFormatFileRecord(relative, Convert.ToInt64(reader.GetValue(1)), Convert.ToInt32(reader.GetValue(2)), Convert.ToDateTime(reader.GetValue(3)), Convert.ToString(reader.GetValue(4))?.Trim() ?? string.Empty, localPath));
        }
        return records;
    }
}
