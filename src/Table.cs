/*
 * Holds a table's cells with their row and column spans and renders them as text in three ways:
 * one cell per line, a row-by-row line form, and a box-drawn ASCII grid that honours merged cells.
 * Through ITextBlock the table reports the row-by-row form instead of Text. ToAsciiText sizes
 * every column first, then draws a border and the text lines for each row, and finishes with a
 * footer. GetCellAt, which takes the first cell in list order that covers a position, drives every
 * boundary decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyriren.AI.OCR;

/// <summary>
/// Класс таблицы
/// </summary>
public class Table : ITextBlock
{
    /// <inheritdoc/>
    public int Left { get; init; }

    /// <inheritdoc/>
    public int Top { get; init; }

    /// <inheritdoc/>
    public int Right { get; init; }

    /// <inheritdoc/>
    public int Bottom { get; init; }

    /// <summary>
    /// Набор ячеек таблицы
    /// </summary>
    public IReadOnlyList<Cell> Cells { get; init; } = Array.Empty<Cell>();

    /// <inheritdoc/>
    public string Text
    {
        get
        {
            var text = new StringBuilder();
            foreach (var cell in Cells)
            {
                // Cells are written in list order, one per line, regardless of row or column.
                text.AppendLine(cell.Text);
            }

            return text.ToString();
        }
    }

    string ITextBlock.Text => ToCSVText();

    /// <inheritdoc/>
    public override string ToString() => Text;

    /// <summary>
    /// Преобразует текст таблицы в формат, разделённый точкой с запятой (;).
    /// </summary>
    public string ToCSVText()
    {
        // Сортируем ячейки по первому индексу строки и колонки
        var sortedCells = Cells.ToList();
        // List.Sort is not stable, so cells that share a first row and column can come out in any
        // order.
        sortedCells.Sort((x, y) =>
        {
            int rowCompare = x.FirstRow.CompareTo(y.FirstRow);
            return rowCompare != 0 ? rowCompare : x.FirstColumn.CompareTo(y.FirstColumn);
        });

        var result = new StringBuilder();
        // Starting at -1 makes the first cell open a new row, so for non-negative rows the output
        // begins with a newline.
        int lastRow = -1;
        
        // Проходим по отсортированным ячейкам и добавляем их в строку
        for (int i = 0; i < sortedCells.Count; i++)
        {
            // A merged cell appears once, under its first row; rows it spans further down get
            // nothing from it.
            if (lastRow != sortedCells[i].FirstRow)
            {
                result.AppendLine();
                lastRow = sortedCells[i].FirstRow;
                result.Append(sortedCells[i].Text);
            }
            else
            {
                result.Append(" | ");
                result.Append(sortedCells[i].Text);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Преобразует текст таблицы с учётом мержа ячеек в ASCII-таблицу
    /// </summary>
    public string ToAsciiText()
    {
        if (Cells.Count == 0) return string.Empty;
        
        // Rows and columns run from 0 to the largest LastRow and LastColumn; positions that no
        // cell covers are drawn blank.
        var maxRow = Cells.Max(c => c.LastRow);
        var maxCol = Cells.Max(c => c.LastColumn);

        // Рассчитываем размер ячейки
        var cellSizes = new int[maxCol + 1];
        for (int col = 0; col <= maxCol; col++)
        {
            // Рассчитываем размер ячейки
            var maxLineLength = Cells
                .Where(c => c.FirstColumn <= col && c.LastColumn >= col)
                .Select(c =>
                {
                    var lines = c.Text.Split('\n');
                    var lineLength = lines.Length > 0 ? lines.Max(s => s.Length) : 0;
                    // A spanning cell spreads its width over its columns after taking off the
                    // separators it covers. For example, 11 characters over 3 columns gives (11 -
                    // 2) / 3 = 3 per column, and 3 + 3 + 3 plus 2 separators is 11 again. The
                    // result is never below 1.
                    var spanWidth = (c.LastColumn - c.FirstColumn + 1);
                    if (spanWidth > 1)
                        lineLength = Math.Max(1, (lineLength - (spanWidth - 1)) / spanWidth);
                    return lineLength;
                })
                .DefaultIfEmpty(1)
                .Max();

            cellSizes[col] = Math.Max(1, maxLineLength);
        }

        // Локальные функции для проверки направлений линий
        bool HasCellStartingAtRow(int row, int columnIndex) =>
            Cells.Any(c => c.FirstRow == row && c.FirstColumn <= columnIndex && c.LastColumn >= columnIndex);
        
        // These helpers check whether some cell starts or ends at a given row or column while
        // covering the other coordinate; they decide where borders and junctions go.
        bool HasCellEndingAtRow(int row, int columnIndex) =>
            Cells.Any(c => c.LastRow == row && c.FirstColumn <= columnIndex && c.LastColumn >= columnIndex);

        bool HasCellStartingAtCol(int row, int columnIndex) =>
            Cells.Any(c => c.FirstColumn == columnIndex && c.FirstRow <= row && c.LastRow >= row);

        bool HasCellEndingAtCol(int row, int columnIndex) =>
            Cells.Any(c => c.LastColumn == columnIndex && c.FirstRow <= row && c.LastRow >= row);

        var summary = new StringBuilder();

        // Шапка
        for (int row = 0; row <= maxRow; row++)
        {
            // Each row opens with a horizontal border: '┌' on top and '├' between rows.
            summary.Append(row == 0 ? '┌' : '├');
            
            for (int col = 0; col <= maxCol; col++)
            {
                // The border under a column is a line when a cell begins on this row or one ended
                // on the row above. Otherwise it is blank, as where a cell spans down through this
                // boundary.
                var isMerged = row == 0 || HasCellStartingAtRow(row, col) || HasCellEndingAtRow(row - 1, col);
                summary.Append(isMerged ? new string('─', cellSizes[col]) : new string(' ', cellSizes[col]));
                
                if (col < maxCol)
                {
                    var leftCell = GetCellAt(row, col);
                    var rightCell = GetCellAt(row, col + 1);
                    // Reference comparison tells two distinct cells apart; null on both sides
                    // counts as the same.
                    var hasHorizontalBoundaryChange = !ReferenceEquals(leftCell, rightCell);
                    var hasVerticalEndingHere = HasCellEndingAtCol(row, col);
                    var hasVerticalStartingNext = HasCellStartingAtCol(row, col + 1);

                    if (row == 0)
                    {
                        // A junction character goes where the border meets a vertical boundary, a
                        // plain line where the border runs through a horizontal merge, and a bar
                        // where only a boundary passes.
                        if (isMerged && (hasHorizontalBoundaryChange || hasVerticalEndingHere || hasVerticalStartingNext))
                            summary.Append('┬');
                        else if (isMerged)
                            summary.Append('─');
                        else if (hasHorizontalBoundaryChange || hasVerticalEndingHere || hasVerticalStartingNext)
                            summary.Append('│');
                        else
                            summary.Append(' ');
                    }
                    else
                    {
                        if (isMerged && (hasHorizontalBoundaryChange || hasVerticalEndingHere || hasVerticalStartingNext))
                            summary.Append('┼');
                        else if (isMerged)
                            summary.Append('─');
                        else if (hasHorizontalBoundaryChange || hasVerticalEndingHere || hasVerticalStartingNext)
                            summary.Append('│');
                        else
                            summary.Append(' ');
                    }
                }
            }
            
            summary.AppendLine(row == 0 ? "┐" : "┤");

            // Текст
            var processedColumns = new Dictionary<int, (Cell cell, string[] lines)>();
            // Keying by FirstColumn splits a multi-column cell only once; maxLinesInRow, at least
            // 1, sets how many text lines this row gets.
            int maxLinesInRow = 1;
            for (int col = 0; col <= maxCol; col++)
            {
                var cell = GetCellAt(row, col);
                if (cell != null && !processedColumns.ContainsKey(cell.FirstColumn))
                {
                    var lines = cell.Text.Split('\n');
                    processedColumns[cell.FirstColumn] = (cell, lines);
                    maxLinesInRow = Math.Max(maxLinesInRow, lines.Length);
                }
            }

            for (int line = 0; line < maxLinesInRow; line++)
            {
                summary.Append('│');

                for (int col = 0; col <= maxCol; col++)
                {
                    var cell = GetCellAt(row, col);

                    if (cell != null && col == cell.FirstColumn)
                    {
                        var textLines = processedColumns[cell.FirstColumn].lines;
                        // A cell with fewer lines than the row prints blanks for the rest.
                        var text = line < textLines.Length ? textLines[line] : "";

                        // Width is the sum of the spanned column widths plus one separator between
                        // each pair of them, which matches the border drawn above.
                        int cellWidth = 0;
                        for (int c = cell.FirstColumn; c <= cell.LastColumn; c++)
                            cellWidth += cellSizes[c];
                        cellWidth += cell.LastColumn - cell.FirstColumn;

                        summary.Append(text.PadRight(cellWidth));
                        // Moving col to LastColumn skips the columns this merged cell already
                        // covers, and the separator below then closes the cell.
                        col = cell.LastColumn;
                    }
                    else if (cell == null)
                    {
                        summary.Append(new string(' ', cellSizes[col]));
                    }

                    if (col < maxCol)
                    {
                        var leftCell = GetCellAt(row, col);
                        var rightCell = GetCellAt(row, col + 1);
                        // A space appears only between two uncovered positions; every edge of a
                        // cell gets a bar.
                        var separator = (leftCell != rightCell || leftCell != null && col == leftCell.LastColumn ||
                                         rightCell != null && col + 1 == rightCell.FirstColumn)
                            ? '│'
                            : ' ';
                        summary.Append(separator);
                    }
                }

                summary.AppendLine("│");
            }
        }

        // ТАБЛИЦА ПОДВАЛ
        summary.Append('└');
        // The footer is always a full line, with '┴' where a column boundary on the last row meets
        // it.
        for (int col = 0; col <= maxCol; col++)
        {
            summary.Append(new string('─', cellSizes[col]));
            if (col < maxCol)
            {
                var hasHorizontalBoundaryChange = !ReferenceEquals(GetCellAt(maxRow, col), GetCellAt(maxRow, col + 1));
                var hasVerticalEndingHere = HasCellEndingAtCol(maxRow, col);
                var hasVerticalStartingNext = HasCellStartingAtCol(maxRow, col + 1);
                
                if (hasHorizontalBoundaryChange || hasVerticalEndingHere || hasVerticalStartingNext)
                    summary.Append('┴');
                else
                    summary.Append('─');
            }
        }
        // No newline follows the closing corner.
        summary.Append('┘');

        return summary.ToString();

        // Локальные функции
        Cell? GetCellAt(int row, int columnIndex) =>
            Cells.FirstOrDefault(c => c.FirstRow <= row && c.LastRow >= row && c.FirstColumn <= columnIndex && c.LastColumn >= columnIndex);
    }
}
