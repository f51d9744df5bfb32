namespace CalviNix.Core;

/// <summary>Сравнение MAJOR.MINOR.PATCH (без alpha/beta-хвостов) — для min_version / обязательного обновления.</summary>
public static class Semver
{
    /// <summary>lhs строго меньше rhs (3 компоненты, отсутствующие добиваются нулями).</summary>
    public static bool IsBelow(string lhs, string rhs)
    {
        int[] a = Parse(lhs ?? string.Empty);
        int[] b = Parse(rhs ?? string.Empty);
        for (int i = 0; i < 3; i++)
        {
            if (a[i] != b[i]) return a[i] < b[i];
        }
        return false;
    }

    private static int[] Parse(string v)
    {
        string[] parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries);
        int[] res = new int[3];
        for (int i = 0; i < 3; i++)
            res[i] = i < parts.Length && int.TryParse(parts[i], out int n) ? n : 0;
        return res;
    }
}
