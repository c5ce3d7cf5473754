// Part of the SQL Server stand-in: runs a T-SQL script, batch by batch (GO lines), through Microsoft.Data.SqlClient's
// stand-in, so the script is translated exactly as the program's own SQL is.
// Usage: mono apply-tsql.exe script.sql [Database]
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

using var cn = new SqlConnection("Database=" + (args.Length > 1 ? args[1] : Path.GetFileNameWithoutExtension(args[0])));
cn.Open();
foreach (var batch in Regex.Split(File.ReadAllText(args[0]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
    if (batch.Trim().Length > 0)
        new SqlCommand(batch, cn).ExecuteNonQuery();
Console.WriteLine("applied " + args[0]);
