/*
 * Builds a repeatable scatter of set cells for a schematic code. The code's FNV-1a hash seeds
 * System.Random, so the same code, cell count and size always give the same grid, as long as the
 * order of random calls stays unchanged. Each attempt starts in one quadrant and walks up to three
 * straight segments in one of eight directions. Mark refuses any cell that would complete a filled
 * 2x2 block.
 */
namespace IxdeTo.Balance.Schematics;

/// <summary>
/// Узор чертежа: набор клеток на сетке width×height, одинаковый для одного кода.
/// Из случайной точки в одной из четвертей сетки идут отрезки с поворотами;
/// с шансом 15% — один отрезок. Сплошных квадратов 2x2 в узоре нет.
/// </summary>
public static class SchematicPattern {
    /// <summary>
    /// The eight directions are 45 degrees apart, with index 0 as +x; Dx and Dy share the same
    /// index.
    /// </summary>
    private static readonly int[] Dx = [1, 1, 0, -1, -1, -1, 0, 1];
    private static readonly int[] Dy = [0, 1, 1, 1, 0, -1, -1, -1];
    /// <summary>
    /// The turn offsets are ±45 degrees (1 and 7) or ±90 degrees (2 and 6), so a new segment never
    /// continues straight or doubles back.
    /// </summary>
    private static readonly int[] Turns = [1, 7, 2, 6];

    public static byte[] Generate(string code, int cells, int width, int height) {
        byte[] pattern = new byte[width * height];
        // At most two fifths of the grid is filled; on an 8x8 grid that is 64*2/5 = 25 cells.
        cells = System.Math.Clamp(cells, 1, pattern.Length * 2 / 5);
        System.Random random = new(Fnv1a(code));
        for (int placed = 0, attempt = 0; placed < cells && attempt < 200; attempt++) {
            int halfW = width / 2;
            int halfH = height / 2;
            // Attempts cycle through the quadrants: attempt 0 starts at low x and low y, attempt 1
            // at high x, attempt 2 at high y, attempt 3 at high x and high y, and then the cycle
            // repeats.
            int x = attempt % 2 * halfW + random.Next(halfW);
            int y = attempt / 2 % 2 * halfH + random.Next(halfH);
            int turn = random.Next(8);
            int steps = random.NextDouble() < 0.15 ? 1 : random.Next(1, 4);
            bool tight = steps == 1 && random.NextDouble() < 0.5;
            // A refused or repeated start cell adds nothing, but the walk still starts from it.
            // After 200 attempts the grid may hold fewer cells than requested.
            placed += Mark(pattern, width, x, y);
            for (int step = 0; step < steps && placed < cells; step++) {
                int length = tight ? random.Next(1, 3) : random.Next(3, 7);
                for (int i = 0; i < length && placed < cells; i++) {
                    int nx = x + Dx[turn], ny = y + Dy[turn];
                    // Reaching the border ends only this segment; the turn below still applies.
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) break;
                    x = nx; y = ny;
                    placed += Mark(pattern, width, x, y);
                }
                turn = (turn + Turns[random.Next(Turns.Length)]) % 8;
            }
        }
        return pattern;
    }

    /// <summary>
    /// Ставит клетку, если она не замыкает сплошной квадрат 2x2.
    /// Возвращает 1, если клетка поставлена, иначе 0.
    /// </summary>
    private static int Mark(byte[] pattern, int width, int x, int y) {
        int height = pattern.Length / width;
        if (pattern[y * width + x] == 1) return 0;
        for (int dx = -1; dx <= 0; dx++)
            for (int dy = -1; dy <= 0; dy++) {
                int cx = x + dx, cy = y + dy;
                // Only the 2x2 squares that contain (x, y) and lie fully inside the grid are
                // checked.
                if (cx < 0 || cy < 0 || cx + 1 >= width || cy + 1 >= height) continue;
                int neighbours = 0;
                for (int sx = cx; sx <= cx + 1; sx++)
                    for (int sy = cy; sy <= cy + 1; sy++)
                        if ((sx != x || sy != y) && pattern[sy * width + sx] == 1) neighbours++;
                if (neighbours == 3) return 0;
            }
        pattern[y * width + x] = 1;
        return 1;
    }

    /// <summary>Хеш кода — FNV-1a, одинаковый при каждом запуске.</summary>
    private static int Fnv1a(string text) {
        uint hash = 2166136261;
        foreach (char c in text) { hash ^= c; hash *= 16777619; }
        return (int)hash;
    }
}
