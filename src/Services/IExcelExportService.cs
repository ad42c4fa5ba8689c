/*
 * Declares generic export of items to Excel bytes, with an overload mapping string keys to
 * per-item value selectors.
 */
namespace REU.Core.Services;

public interface IExcelExportService
{
    Task<byte[]> ExportToExcelAsync<T>(IEnumerable<T> data, string sheetName = "Dados");
    Task<byte[]> ExportToExcelAsync<T>(IEnumerable<T> data, Dictionary<string, Func<T, object?>> columnMapping, string sheetName = "Dados");
}
