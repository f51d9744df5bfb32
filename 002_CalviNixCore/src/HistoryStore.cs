namespace CalviNix.Core;

using Microsoft.Data.Sqlite;

/// <summary>
/// История диктовок на SQLite (порт HistoryStore.swift): одна таблица `dictation_history` в
/// паттерне TranslationRemoteCacheStore — raw SQL + индексированные параметры (SqliteParameter
/// всегда). DateTimeOffset сериализуем как Unix-seconds INTEGER (как Swift Int64) → round-trip
/// с точностью до секунды. DictationStatus — INTEGER с сырыми значениями
/// 0/1/2 (точка фиксации #153). История диктовок — пользовательские данные, чистим только по явному
/// действию clear.
/// На Android это временная floor-база (#161): когда Room заработает (#118), HistoryStore
/// заменится Room-репозиторием — таблица спроектирована так, чтобы миграция была дословной.
/// Адаптация от Swift: конструкторные параметры типизированы сразу (TextCategory?, int?), а не
/// строками, как в Swift-обёртке, — static-обёртки Windows/Android сразу принимают нормализованные
/// значения.
/// </summary>
public sealed class HistoryStore : IDisposable
{
    /// <summary>
    /// One connection is held open for the store's lifetime and shared by every command; Dispose
    /// closes it.
    /// </summary>
    private readonly SqliteConnection _conn;

    /// <summary>Открывает/создаёт базу по строке подключения (порт базового инициализатора),
    /// инициализирует схему.</summary>
    /// <param name="connectionString">Строка подключения sqlite (например "Data Source=history.db" для ФС или "DataSource=:memory:").</param>
    public HistoryStore(string connectionString)
    {
        _conn = new SqliteConnection(connectionString);
        // Opening an in-memory database creates a fresh one per connection, so InMemory data lives
        // only as long as this store.
        _conn.Open();
        InitSchema();
    }

    /// <summary>Временная память в рамках одного процесса (порт static func inMemory()).</summary>
    public static HistoryStore InMemory() => new("DataSource=:memory:");

    /// <summary>Файловая база в указанном пути (порт static func file(at:)). На Android класть по
    /// пути, полученному через платформенный слой (F-3 `NativeBridge.StoreRoot`).</summary>
    /// <param name="path">Путь к файлу .db.</param>
    public static HistoryStore File(string path) => new("DataSource=" + path);

    /// <summary>Создаёт таблицу (идемпотентно) и в отдельном шаге добавляет прибавленные в
    /// схеме B2 колонки миграцией,
    /// если их нет (pragma_table_info).</summary>
    private void InitSchema()
    {
        using SqliteCommand cmd = _conn.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing older table untouched, which is why the
        // newer columns are added separately afterwards.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS dictation_history (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                created_at   INTEGER NOT NULL,
                duration_sec REAL    NOT NULL,
                text         TEXT,
                error_message TEXT,
                app_context  TEXT,
                status       INTEGER NOT NULL,
                category     TEXT,
                word_count   INTEGER NOT NULL DEFAULT 0,
                audio_path   TEXT
            );
            """;
        cmd.ExecuteNonQuery();

        // These three columns already appear in the CREATE statement, so for a new database each
        // check finds the column and does nothing.
        AddColumnIfMissing("category", "TEXT");
        AddColumnIfMissing("word_count", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("audio_path", "TEXT");
    }

    /// <summary>Миграция-колонка (порт addColumnIfMissing).</summary>
    private void AddColumnIfMissing(string name, string decl)
    {
        using SqliteCommand check = _conn.CreateCommand();
        // The column name is parameterized for the check, but the ALTER below interpolates it, so
        // only fixed names from InitSchema may be passed.
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('dictation_history') WHERE name=$n;";
        check.Parameters.AddWithValue("$n", name);
        // COUNT(*) comes back as a 64-bit integer in SQLite, so the cast is to long.
        long count = (long)(check.ExecuteScalar() ?? 0L);
        if (count > 0) return;

        using SqliteCommand alter = _conn.CreateCommand();
        // SQLite does not accept parameters in DDL; name and decl are spliced into the statement
        // text.
        alter.CommandText = $"ALTER TABLE dictation_history ADD COLUMN {name} {decl};";
        alter.ExecuteNonQuery();
    }

    /// <summary>Добавляет запись из исхода диктовки; категория и число слов вычисляются из текста.</summary>
    public long Add(DateTimeOffset createdAt, double durationSec, DictationOutcome outcome, string? appContext = null, string? audioPath = null) =>
        Add(createdAt, durationSec, outcome.Text, outcome.ErrorMessage, appContext, outcome.Status, wordCount: null, audioPath: audioPath);

    /// <summary>
    /// Добавляет запись. Возвращает id вставленной записи (порт Add(...)).
    /// <paramref name="category"/> и <paramref name="wordCount"/> — параметры с дефолтом из текста:
    /// категоризацию и подсчёт слов можно пересчитать задним числом или отдать явно (тестируемость).
    /// </summary>
    public long Add(DateTimeOffset createdAt, double durationSec, string? text, string? errorMessage,
        string? appContext, DictationStatus status, TextCategory? category = null, int? wordCount = null, string? audioPath = null)
    {
        // An explicit wordCount wins; otherwise a null text counts as 0 words.
        int wc = wordCount ?? (text is null ? 0 : AntiHallucination.CountWords(text));
        // Only successful dictations are classified from text; any other status is stored as Other
        // unless a category is passed.
        TextCategory cat = category ?? (status == DictationStatus.Success
            ? TextClassifier.Classify(text)
            : TextCategory.Other);

        using SqliteCommand insert = _conn.CreateCommand();
        // The insert and the id query run as one command; last_insert_rowid is per connection, so
        // it returns this insert's id.
        insert.CommandText = """
            INSERT INTO dictation_history (created_at, duration_sec, text, error_message, app_context, status, category, word_count, audio_path)
            VALUES ($created, $dur, $text, $err, $app, $status, $cat, $wc, $audio);
            SELECT last_insert_rowid();
            """;
        // Stored as whole Unix seconds: sub-second precision and the original offset are lost, and
        // reads come back in UTC.
        insert.Parameters.AddWithValue("$created", createdAt.ToUnixTimeSeconds());
        insert.Parameters.AddWithValue("$dur", durationSec);
        // Null values must be sent as DBNull; the cast to object lets both branches of ?? share
        // one type.
        insert.Parameters.AddWithValue("$text", text ?? (object)DBNull.Value);
        insert.Parameters.AddWithValue("$err", errorMessage ?? (object)DBNull.Value);
        insert.Parameters.AddWithValue("$app", appContext ?? (object)DBNull.Value);
        // Status is stored as its integer value, so reordering or renumbering the enum changes the
        // meaning of existing rows.
        insert.Parameters.AddWithValue("$status", (int)status);
        insert.Parameters.AddWithValue("$cat", TextCategoryInfo.Id(cat));
        insert.Parameters.AddWithValue("$wc", wc);
        insert.Parameters.AddWithValue("$audio", audioPath ?? (object)DBNull.Value);

        // Returns 0 only if no row id comes back; real AUTOINCREMENT ids start at 1.
        return (long)(insert.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Дозапись результата полного прохода задним числом: запись ложится сразу со «слабой»
    /// категорией/подсчётом слов, а после результата/ошибки/ретрая переписывается (порт
    /// updateResult, Post-B7-Retry). Любой статус кроме Success даёт категорию Other.
    /// </summary>
    public void UpdateResult(long id, string? text, string? errorMessage, DictationStatus status,
        int? wordCount = null, string? audioPath = null)
    {
        // Unlike Add, a category cannot be passed here; it is always recomputed from status and
        // text.
        int wc = wordCount ?? (text is null ? 0 : AntiHallucination.CountWords(text));
        TextCategory cat = status == DictationStatus.Success ? TextClassifier.Classify(text) : TextCategory.Other;

        using SqliteCommand update = _conn.CreateCommand();
        // created_at, duration_sec and app_context are kept from the original insert; an unknown
        // id updates nothing and raises no error.
        update.CommandText = """
            UPDATE dictation_history
            SET text=$text, error_message=$err, status=$status, category=$cat, word_count=$wc, audio_path=$audio
            WHERE id=$id;
            """;
        update.Parameters.AddWithValue("$id", id);
        update.Parameters.AddWithValue("$text", text ?? (object)DBNull.Value);
        update.Parameters.AddWithValue("$err", errorMessage ?? (object)DBNull.Value);
        update.Parameters.AddWithValue("$status", (int)status);
        update.Parameters.AddWithValue("$cat", TextCategoryInfo.Id(cat));
        update.Parameters.AddWithValue("$wc", wc);
        // A null audioPath clears a previously stored path, because the column is overwritten
        // unconditionally.
        update.Parameters.AddWithValue("$audio", audioPath ?? (object)DBNull.Value);
        update.ExecuteNonQuery();
    }

    /// <summary>Одна запись по id (порт get). Null если записи с таким id нет.</summary>
    public HistoryEntry? Get(long id)
    {
        using SqliteCommand cmd = _conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, created_at, duration_sec, text, error_message, app_context, status, category, word_count, audio_path
            FROM dictation_history WHERE id=$id LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using SqliteDataReader r = cmd.ExecuteReader();
        // Returns null when the id is absent, since no row is read.
        return r.Read() ? ReadRow(r) : null;
    }

    /// <summary>Свежие записи, порядок id DESC (порт getRecent). Отдача ограничена LIMIT/OFFSET.</summary>
    /// <param name="limit">Максимум записей.</param>
    /// <param name="offset">Смещение (для листания).</param>
    public IReadOnlyList<HistoryEntry> GetRecent(int limit = 200, int offset = 0)
    {
        using SqliteCommand cmd = _conn.CreateCommand();
        // Sorted by id, not created_at, so the order is insertion order even if timestamps were
        // supplied out of order.
        cmd.CommandText = """
            SELECT id, created_at, duration_sec, text, error_message, app_context, status, category, word_count, audio_path
            FROM dictation_history ORDER BY id DESC LIMIT $limit OFFSET $offset;
            """;
        cmd.Parameters.AddWithValue("$limit", limit);
        // A negative offset is clamped to 0; a negative limit is passed through as given.
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));

        List<HistoryEntry> result = new();
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read()) result.Add(ReadRow(r));
        return result;
    }

    /// <summary>Один рядок из читателя в запись (порт общего конструктора строки в getRecent/get).</summary>
    private static HistoryEntry ReadRow(SqliteDataReader r) => new(
        r.GetInt64(0),
        DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(1)),
        r.GetDouble(2),
        r.IsDBNull(3) ? null : r.GetString(3),
        r.IsDBNull(4) ? null : r.GetString(4),
        r.IsDBNull(5) ? null : r.GetString(5),
        (DictationStatus)r.GetInt32(6),
        TextCategoryInfo.FromId(r.IsDBNull(7) ? null : r.GetString(7)),
        r.IsDBNull(8) ? 0 : r.GetInt32(8),
        r.IsDBNull(9) ? null : r.GetString(9)
        );

    /// <summary>Удаляет одну запись по id (порт delete).</summary>
    /// <param name="id">id записи.</param>
    public void Delete(long id)
    {
        using SqliteCommand cmd = _conn.CreateCommand();
        // Deleting a missing id affects no rows and raises no error.
        cmd.CommandText = "DELETE FROM dictation_history WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Полная очистка (порт clear).</summary>
    public void Clear()
    {
        using SqliteCommand cmd = _conn.CreateCommand();
        // Removes all rows but keeps the table; AUTOINCREMENT continues from the previous highest
        // id rather than restarting.
        cmd.CommandText = "DELETE FROM dictation_history;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Количество записей в базе (порт responseMeta().entries).</summary>
    public long Count()
    {
        using SqliteCommand cmd = _conn.CreateCommand();
        // Counts every row regardless of status.
        cmd.CommandText = "SELECT COUNT(*) FROM dictation_history;";
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Закрывает соединение (используется с using на границе теста/сеанса).</summary>
    public void Dispose() => _conn.Dispose();
}
