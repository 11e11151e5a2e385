/*
 * Keeps the licensing cases of one folder in a local SQLite database, mirrors each case as a
 * folder tree on disk, and applies changes from other users that arrive as sync operations. Abrir
 * creates the folder, runs the schema migrations and seeds the document matrix, so it must come
 * before any other call. Every method opens its own short-lived connection through Ligar, so no
 * connection or transaction is shared between calls. Local edits write the change and its history
 * rows in one transaction, stamped with Autor and the injected clock. AplicarRemota does the same
 * with the remote author and instant. Whenever a case is created or its tanks change,
 * SincronizarDocumentos recomputes the case's required documents from the matrix.
 */
using System.Text.Json;
using Dapper;
using BrimeVo.Core.Models.Licenciamento;
using Microsoft.Data.Sqlite;

namespace BrimeVo.Processos;

/// <summary>
/// O "gabinete" de projetista — uma pasta com os processos de licenciamento e a
/// respetiva documentação.
///
/// O estado estruturado vive na base de dados (<see cref="FicheiroBase"/> dentro
/// da pasta) — o histórico auditável é da própria ferramenta. Cada processo tem,
/// mais, uma pasta em disco (as subpastas típicas) para acolher os ficheiros.
/// </summary>
public sealed class Gabinete
{
    /// <summary>
    /// The database file's name, placed directly inside Pasta; the connection string built in the
    /// constructor points at it.
    /// </summary>
    public const string FicheiroBase = "processos.db";

    /// <summary>
    /// Always a full path, because Abrir passes it through Path.GetFullPath; every case folder is
    /// combined under it.
    /// </summary>
    public string Pasta { get; }
    /// <summary>
    /// Trimmed, and "projetista" when blank; written into every local history row and every note
    /// created here.
    /// </summary>
    public string Autor { get; }

    /// <summary>
    /// Built once in the constructor and reused by every call to Ligar.
    /// </summary>
    private readonly string _ligacao;
    /// <summary>
    /// Injectable clock so tests can fix the instant; Agora is the only reader.
    /// </summary>
    private readonly Func<DateTime> _agora;

    /// <summary>
    /// Web defaults read payloads with case-insensitive, camelCase property names, so
    /// "numeroProcesso" and "NumeroProcesso" both bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSync = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Private so that Abrir is the only way in, which guarantees Migrar has run before any query.
    /// </summary>
    private Gabinete(string pasta, string autor, Func<DateTime>? agora)
    {
        Pasta = pasta;
        Autor = autor;
        // Without an injected clock the local time is used, not UTC, so stored instants depend on
        // the machine's time zone.
        _agora = agora ?? (() => DateTime.Now);
        _ligacao = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(pasta, FicheiroBase),
            // Pooling desligado: com pooling, o Microsoft.Data.Sqlite fica com o
            // ficheiro agarrado depois do fecho. Cada "using" termina de uma vez.
            Pooling = false,
        }.ToString();
    }

    /// <summary>Abre (ou cria) o gabinete na pasta indicada e atualiza a base.</summary>
    public static Gabinete Abrir(string pasta, string autor, Func<DateTime>? agora = null)
    {
        // Needed before SQLite can create processos.db there; if the folder already exists the
        // call has no effect.
        Directory.CreateDirectory(pasta);
        // The path is made absolute here, so later changes to the current directory don't move the
        // case folders.
        var g = new Gabinete(Path.GetFullPath(pasta), string.IsNullOrWhiteSpace(autor) ? "projetista" : autor.Trim(), agora);
        // Runs before the instance is returned, so callers never see an old schema or an empty
        // matrix.
        g.Migrar();
        return g;
    }

    /// <summary>
    /// Runs once per process before the type is first used, and changes Dapper settings globally,
    /// not just for this class.
    /// </summary>
    static Gabinete()
    {
        // Maps snake_case columns such as ref_projetista or numero_alvara onto properties such as
        // RefProjetista; Ler, Pedidos, Notas, Documentos and Historico rely on it.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
        // A tipologia é guardada em texto — sem este manipulador o Dapper não a
        // converte do nome guardado.
        SqlMapper.AddTypeHandler(new EnumTexto<Tipologia>());
    }

    /// <summary>
    /// Each call returns a new open connection that the caller must dispose; with pooling off,
    /// disposing really closes the file.
    /// </summary>
    private SqliteConnection Ligar()
    {
        var c = new SqliteConnection(_ligacao);
        c.Open();
        // SQLite enforces foreign keys only when this is set on each connection, so without it ON
        // DELETE CASCADE would not run and rows could point at a missing case.
        c.Execute("PRAGMA foreign_keys = ON;");
        return c;
    }

    /// <summary>
    /// A fixed-width, largest-unit-first layout, so comparing the stored text also orders the
    /// instants.
    /// </summary>
    private string Agora() => _agora().ToString("yyyy-MM-dd HH:mm:ss");

    private static readonly string?[] Migracoes =
    [
        // 1 — o processo, os seus recipientes, os seus pedidos (uma via de cada vez),
        //     as notas, os documentos exigidos e marcados, o histórico, a matriz embutida
        //     e as definições.
        """
        CREATE TABLE processos (
            id TEXT PRIMARY KEY, ref_projetista TEXT, ref_adjudicante TEXT, entidade_adjudicante TEXT,
            designacao TEXT NOT NULL, tipo TEXT, morada TEXT, concelho TEXT, espaco TEXT NOT NULL DEFAULT 'Privado',
            entidade_licenciadora TEXT, classe_escrita TEXT, estado TEXT, pendente_de TEXT, responsavel TEXT, contactos TEXT,
            pasta TEXT, origem TEXT, criado_em TEXT NOT NULL, atualizado_em TEXT NOT NULL);
        CREATE INDEX ix_processos_ref ON processos(ref_projetista);
        CREATE TABLE recipientes (
            id INTEGER PRIMARY KEY AUTOINCREMENT, processo_id TEXT NOT NULL REFERENCES processos(id) ON DELETE CASCADE,
            tipologia TEXT NOT NULL, quantidade INTEGER NOT NULL CHECK (quantidade >= 1), capacidade_m3 REAL NOT NULL CHECK (capacidade_m3 > 0));
        CREATE TABLE pedidos (
            id INTEGER PRIMARY KEY AUTOINCREMENT, processo_id TEXT NOT NULL REFERENCES processos(id) ON DELETE CASCADE,
            via TEXT NOT NULL, estado TEXT, numero_processo TEXT, numero_alvara TEXT, atualizado_em TEXT NOT NULL,
            UNIQUE (processo_id, via));
        CREATE TABLE notas (
            id INTEGER PRIMARY KEY AUTOINCREMENT, processo_id TEXT NOT NULL REFERENCES processos(id) ON DELETE CASCADE,
            texto TEXT NOT NULL, autor TEXT NOT NULL, quando TEXT NOT NULL);
        CREATE TABLE documentos (
            id INTEGER PRIMARY KEY AUTOINCREMENT, processo_id TEXT NOT NULL REFERENCES processos(id) ON DELETE CASCADE,
            via TEXT NOT NULL, documento TEXT NOT NULL, obrigatorio INTEGER NOT NULL DEFAULT 0, a_confirmar INTEGER NOT NULL DEFAULT 0,
            entregue INTEGER NOT NULL DEFAULT 0, UNIQUE (processo_id, via, documento));
        CREATE TABLE historico (
            id INTEGER PRIMARY KEY AUTOINCREMENT, processo_id TEXT NOT NULL REFERENCES processos(id) ON DELETE CASCADE,
            campo TEXT NOT NULL, antes TEXT, depois TEXT, autor TEXT NOT NULL, quando TEXT NOT NULL);
        CREATE TABLE matriz (classe TEXT NOT NULL, via TEXT NOT NULL, documento TEXT NOT NULL, ordem INTEGER NOT NULL,
            a_confirmar INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (classe, via, documento));
        CREATE TABLE definicoes (chave TEXT PRIMARY KEY, valor TEXT);
        """,
        // 2 — efeitos da consulta da plataforma: se o processo entrou na plataforma
        //     e quando se enviou algo lá.
        """
        ALTER TABLE processos ADD COLUMN plataforma_instalacao INTEGER;
        ALTER TABLE processos ADD COLUMN plataforma_enviado_em TEXT;
        """,
        // 3 — tráfego de sincronização: o que está por enviar ao servidor, e a
        //     identidade das notas (passam a encontrar-se entre utilizadores).
        """
        CREATE TABLE sync_pendentes (
            id INTEGER PRIMARY KEY AUTOINCREMENT, uid TEXT NOT NULL UNIQUE, tipo TEXT NOT NULL, processo_id TEXT NOT NULL,
            chave TEXT, dados TEXT NOT NULL, autor TEXT NOT NULL, quando TEXT NOT NULL);
        ALTER TABLE notas ADD COLUMN uid TEXT;
        UPDATE notas SET uid = lower(hex(randomblob(16))) WHERE uid IS NULL;
        CREATE UNIQUE INDEX ux_notas_uid ON notas(uid);
        """,
        // 4 — deixa a tabela sync_pendentes e indexa as tabelas filhas pelo processo.
        """
        DROP TABLE IF EXISTS sync_pendentes;
        CREATE INDEX IF NOT EXISTS ix_recipientes_processo ON recipientes(processo_id);
        CREATE INDEX IF NOT EXISTS ix_notas_processo ON notas(processo_id);
        CREATE INDEX IF NOT EXISTS ix_historico_processo ON historico(processo_id);
        """,
    ];

    /// <summary>
    /// Brings the database up to the last script, then seeds the matrix if it is empty.
    /// </summary>
    private void Migrar()
    {
        using var c = Ligar();
        // A brand new file reports version 0, so every script runs in order; a file at version 4
        // runs none.
        var versao = c.ExecuteScalar<int>("PRAGMA user_version;");
        while (versao < Migracoes.Length)
        {
            // Each script and its version bump share one transaction: if a script fails, both roll
            // back, the version stays at the last good step and the exception leaves Abrir.
            using var tx = c.BeginTransaction();
            c.Execute(Migracoes[versao], transaction: tx);
            c.Execute($"PRAGMA user_version = {versao + 1};", transaction: tx);
            tx.Commit();
            versao++;
        }
        // Seeds only when the matrix table is empty, so a matrix later replaced by AtualizarMatriz
        // survives reopening. For a new file: four scripts run, user_version becomes 4, the matrix
        // is empty, and the embedded one is written.
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM matriz") == 0)
            SubstituirMatriz(MatrizEmbutida(), c);
    }

    // --- A matriz documental (o que exige cada via e cada classe de instalação):
    //     embutida no gabinete na 1ª abertura, substituível por outra
    //     (AtualizarMatriz). ---

    public static List<DocumentoMatriz> MatrizEmbutida()
    {
        // Reads the JSON resource built into the assembly. It must hold a "documentos" array whose
        // items have classe, via, documento, ordem and aConfirmar; a via that is not a Via member
        // name makes Enum.Parse throw.
        using var fs = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("BrimeVo.Processos.matriz.json")!;
        using var doc = JsonDocument.Parse(fs);
        return doc.RootElement.GetProperty("documentos").EnumerateArray()
            .Select(e => new DocumentoMatriz(
                e.GetProperty("classe").GetString()!,
                Enum.Parse<Via>(e.GetProperty("via").GetString()!),
                e.GetProperty("documento").GetString()!,
                e.GetProperty("ordem").GetInt32(),
                e.GetProperty("aConfirmar").GetBoolean()))
            .ToList();
    }

    /// <summary>Atualiza a matriz a partir de outra vinda do backoffice (ou de um dump).</summary>
    public int AtualizarMatriz(IReadOnlyCollection<DocumentoMatriz> docs)
    {
        // An empty collection returns 0 without touching the stored matrix or its timestamp, so an
        // empty download cannot wipe the matrix.
        if (docs.Count == 0) return 0;
        // The connection is closed before the calls below, which open their own.
        using (var c = Ligar())
            SubstituirMatriz(docs, c);
        // Records when the matrix was last replaced, under the key matriz_atualizada_em in
        // definicoes.
        GuardarDefinicao("matriz_atualizada_em", Agora());
        // a documentação exigida de cada processo é a vista da nova matriz
        foreach (var p in Listar())
            SincronizarDocumentos(p.Id);
        // The count received, which can be higher than the rows stored when the input repeats a
        // (classe, via, documento) triple.
        return docs.Count;
    }

    /// <summary>
    /// The delete and all inserts share one transaction: if an insert fails, the old matrix stays
    /// whole.
    /// </summary>
    private static void SubstituirMatriz(IEnumerable<DocumentoMatriz> docs, SqliteConnection c)
    {
        using var tx = c.BeginTransaction();
        // INSERT OR IGNORE keeps the first row of a repeated (classe, via, documento) key and
        // drops the later ones.
        c.Execute("DELETE FROM matriz", transaction: tx);
        foreach (var d in docs)
            c.Execute("""
                      INSERT OR IGNORE INTO matriz (classe, via, documento, ordem, a_confirmar)
                      VALUES (@Classe, @Via, @Documento, @Ordem, @AConfirmar)
                      """, new { d.Classe, Via = d.Via.ToString(), d.Documento, d.Ordem, d.AConfirmar }, tx);
        tx.Commit();
    }

    /// <summary>A documentação necessária de uma classe de instalação, por via.</summary>
    public List<DocumentoMatriz> Matriz(ClasseInstalacao classe)
    {
        // Compares the class's enum name with the stored classe text, so matrix rows must use
        // those names. Rows are ordered by via text, then by ordem.
        using var c = Ligar();
        return c.Query<(string Classe, string Via, string Documento, int Ordem, bool AConfirmar)>(
                "SELECT classe, via, documento, ordem, a_confirmar FROM matriz WHERE classe=@classe ORDER BY via, ordem",
                new { classe = classe.ToString() })
            .Select(r => new DocumentoMatriz(r.Classe, Enum.Parse<Via>(r.Via), r.Documento, r.Ordem, r.AConfirmar))
            .ToList();
    }

    /// <summary>Os processos do gabinete, com os seus recipientes, ref.ª desc.</summary>
    public List<Processo> Listar()
        => Ler(null);

    /// <summary>
    /// Null when no case has this id.
    /// </summary>
    public Processo? Obter(string id)
        => Ler(id).FirstOrDefault();

    /// <summary>
    /// Reads the cases, then their tanks, in two queries on one connection and joins them in memory
    /// through a dictionary keyed by id; a null id reads every case.
    /// </summary>
    private List<Processo> Ler(string? id)
    {
        using var c = Ligar();
        var filtro = id is null ? "" : " WHERE id=@id";
        const string Colunas = """
            id, ref_projetista, ref_adjudicante, entidade_adjudicante, designacao, tipo, morada, concelho, espaco,
            entidade_licenciadora, classe_escrita, estado, pendente_de, responsavel, contactos, pasta, origem, criado_em, atualizado_em
            """;
        // In SQLite NULL sorts below every value, so with DESC cases without a ref.ª come last,
        // ordered by designation.
        var os = c.Query<Processo>($"SELECT {Colunas} FROM processos{filtro} ORDER BY ref_projetista DESC, designacao", new { id }).ToList();
        var por = os.ToDictionary(p => p.Id);
        // Tanks are read in id order, so each case gets them back in the order they were inserted;
        // a tank whose case was not read is skipped.
        foreach (var r in c.Query<(string ProcessoId, int Id, string Tipologia, int Quantidade, double CapacidadeM3)>(
                     "SELECT processo_id, id, tipologia, quantidade, capacidade_m3 FROM recipientes"
                     + (id is null ? "" : " WHERE processo_id=@id") + " ORDER BY id", new { id }))
            if (por.TryGetValue(r.ProcessoId, out var p))
                p.Recipientes.Add(new RecipienteProcesso
                {
                    Id = r.Id,
                    Tipologia = Enum.Parse<Tipologia>(r.Tipologia),
                    Quantidade = r.Quantidade,
                    CapacidadeM3 = r.CapacidadeM3,
                });
        return os;
    }

    /// <summary>Já há um processo no gabinete com esta ref.ª do projetista?</summary>
    public bool ExisteRef(string refProjetista)
    {
        // The ref.ª is trimmed and compared with SQLite's default case-sensitive equality; cases
        // with no ref.ª never match.
        using var c = Ligar();
        return c.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM processos WHERE ref_projetista=@refProjetista",
            new { refProjetista = refProjetista.Trim() }) > 0;
    }

    /// <summary>A pasta do processo no disco, derivada da ref.ª e da designação.</summary>
    public static string NomePasta(Processo p)
    {
        var n = string.IsNullOrWhiteSpace(p.RefProjetista) ? p.Designacao : $"{p.RefProjetista} - {p.Designacao}";
        var invalidos = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var limpo = new string(n.Select(ch => invalidos.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        if (limpo.Length > 80)
            limpo = limpo[..80].TrimEnd();
        return limpo.Length == 0 ? "Processo" : limpo;
    }

    /// <summary>
    /// The stored folder name comes first, so editing the ref.ª or the designation later does not
    /// move the case's files; the derived name covers rows that have none.
    /// </summary>
    public string CaminhoPasta(Processo p) => Path.Combine(Pasta, p.Pasta ?? NomePasta(p));

    /// <summary>
    /// Cria a pasta do processo e as suas subpastas típicas. Devolve o caminho.
    /// </summary>
    public string CriarPasta(Processo p)
    {
        // Safe to repeat: CreateDirectory also creates the case folder itself and leaves existing
        // folders and files alone.
        var dir = CaminhoPasta(p);
        foreach (var s in Subpastas)
            Directory.CreateDirectory(Path.Combine(dir, s));
        return dir;
    }

    /// <summary>
    /// Also the list of names GuardarFicheiro accepts, and the entries PastaLivre ignores when it
    /// decides whether an existing folder is free.
    /// </summary>
    public static readonly string[] Subpastas =
    [
        "1_Cliente_Adjudicante", "2_Projeto", "3_Certificados", "4_IPQ",
        "5_Licenciamento", "6_Correspondência", "7_Fotos",
    ];

    /// <summary>
    /// Cria o processo no gabinete com os seus recipientes, regista a criação no
    /// histórico (origem, autor e instante), cria a pasta no disco e a
    /// documentação exigida.
    /// </summary>
    public Processo Criar(Processo p)
    {
        if (string.IsNullOrWhiteSpace(p.Designacao))
            throw new ArgumentException("O processo precisa de uma designação.");
        // One instant is used for both timestamps and for the history row, so they match exactly.
        var agora = Agora();
        p.CriadoEm = p.AtualizadoEm = agora;
        // The folder name is chosen before the insert and stored, so later renames don't change
        // where the files live.
        p.Pasta = PastaLivre(NomePasta(p));
        // The case, its tanks and the creation record share one transaction: a tank that fails
        // validation throws and nothing of the case is stored.
        using (var c = Ligar())
        {
            using var tx = c.BeginTransaction();
            c.Execute("""
                INSERT INTO processos (id, ref_projetista, ref_adjudicante, entidade_adjudicante, designacao, tipo,
                         morada, concelho, espaco, entidade_licenciadora, classe_escrita, estado, pendente_de, responsavel, contactos,
                         pasta, origem, criado_em, atualizado_em) VALUES (@Id, @RefProjetista, @RefAdjudicante, @EntidadeAdjudicante, @Designacao, @Tipo,
                         @Morada, @Concelho, @Espaco, @EntidadeLicenciadora, @ClasseEscrita, @Estado, @PendenteDe, @Responsavel, @Contactos,
                         @Pasta, @Origem, @CriadoEm, @AtualizadoEm)
                """, Parametros(p), tx);
            foreach (var r in p.Recipientes)
                InserirRecipiente(c, tx, p.Id, r);
            // The creation row uses campo 'criado' and puts the origin, or "à mão" when there is
            // none, in depois.
            c.Execute(
                "INSERT INTO historico (processo_id, campo, antes, depois, autor, quando) VALUES (@Id, 'criado', NULL, @Origem, @autor, @agora)",
                new { p.Id, Origem = p.Origem ?? "à mão", autor = Autor, agora }, tx);
            tx.Commit();
        }
        // The folder and the required documents are created after the commit; if the folder cannot
        // be made, the case row already exists.
        CriarPasta(p);
        SincronizarDocumentos(p.Id);
        // Reads the case back, so the caller gets trimmed and normalised values and the tank ids
        // from the database rather than what was passed in.
        return Obter(p.Id)!;
    }

    /// <summary>
    /// A pasta a gravar para um processo novo: o nome derivado da ref./designação,
    /// ou com " (2)", " (3)"… se já existir outra pasta de processo com esse nome
    /// ou uma pasta no disco com outro conteúdo.
    /// </summary>
    private string PastaLivre(string nome)
    {
        // Folder names already stored are compared without regard to case. Example: with "P12 -
        // Casa" taken, the next candidates are "P12 - Casa (2)" and then "P12 - Casa (3)".
        using var c = Ligar();
        var usadas = c.Query<string>("SELECT pasta FROM processos WHERE pasta IS NOT NULL")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidata = nome;
        // A folder on disk that holds only the standard subfolders counts as free, so an empty
        // tree left behind can be reused; any other entry makes the name taken.
        for (var n = 2; usadas.Contains(candidata)
                        || (Directory.Exists(Path.Combine(Pasta, candidata))
                            && Directory.EnumerateFileSystemEntries(Path.Combine(Pasta, candidata))
                                .Any(e => !Subpastas.Contains(Path.GetFileName(e)))); n++)
            candidata = $"{nome} ({n})";
        return candidata;
    }

    // Os parâmetros das colunas do processo. Espaço normaliza-se em dois valores
    // (Privado/Publico); tudo o resto limpa-se.
    private static object Parametros(Processo p) => new
    {
        Id = p.Id,
        RefProjetista = Limpo(p.RefProjetista),
        RefAdjudicante = Limpo(p.RefAdjudicante),
        EntidadeAdjudicante = Limpo(p.EntidadeAdjudicante),
        Designacao = p.Designacao.Trim(),
        Tipo = Limpo(p.Tipo),
        Morada = Limpo(p.Morada),
        Concelho = Limpo(p.Concelho),
        Espaco = p.Espaco == "Publico" ? "Publico" : "Privado",
        EntidadeLicenciadora = Limpo(p.EntidadeLicenciadora),
        ClasseEscrita = Limpo(p.ClasseEscrita),
        Estado = p.Estado?.ToString(),
        PendenteDe = p.Estado == EstadoProcesso.Pendente ? p.PendenteDe?.ToString() : null,
        Responsavel = Limpo(p.Responsavel),
        Contactos = Limpo(p.Contactos),
        p.Pasta,
        p.Origem,
        p.CriadoEm,
        p.AtualizadoEm,
    };

    /// <summary>
    /// Null, empty and all-whitespace strings all become null and the rest are trimmed, so " x "
    /// and "x" compare equal, and so do "" and null.
    /// </summary>
    private static string? Limpo(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Validates before inserting, giving a readable message where the table's CHECK would fail;
    /// the exception aborts the caller's whole transaction.
    /// </summary>
    private static void InserirRecipiente(SqliteConnection c, SqliteTransaction tx, string processoId, RecipienteProcesso r)
    {
        if (r.Quantidade < 1 || r.CapacidadeM3 <= 0) throw new ArgumentException("Recipiente com quantidade ≥ 1 e capacidade > 0.");
        c.Execute("""
            INSERT INTO recipientes (processo_id, tipologia, quantidade, capacidade_m3) VALUES (@processoId, @t, @q, @cap)
            """, new { processoId, t = r.Tipologia.ToString(), q = r.Quantidade, cap = r.CapacidadeM3 }, tx);
    }

    // --- O que a ferramenta deixa mudar no processo: cada mudança regista
    //     antes/depois no historico — só o que de facto mudou. A pasta, a criação,
    //     a origem e a classe escrita vêm do que se guardou. ---

    private static Dictionary<string, string?> Campos(Processo p) => new()
    {
        ["Nº ref. projetista"] = Limpo(p.RefProjetista),
        ["Nº ref. adjudicante"] = Limpo(p.RefAdjudicante),
        ["Entidade Adjudicante"] = Limpo(p.EntidadeAdjudicante),
        ["Designação"] = p.Designacao.Trim(),
        ["Tipo"] = Limpo(p.Tipo),
        ["Morada"] = Limpo(p.Morada),
        ["Concelho"] = Limpo(p.Concelho),
        ["Espaço"] = p.Espaco,
        ["Entidade licenciadora"] = Limpo(p.EntidadeLicenciadora),
        ["Estado do Processo"] = p.Estado is { } e ? Nomes.De(e) : null,
        ["À espera de"] = p.Estado == EstadoProcesso.Pendente && p.PendenteDe is { } q ? Nomes.De(q) : null,
        ["Responsável"] = Limpo(p.Responsavel),
        ["Contactos"] = Limpo(p.Contactos),
    };

    /// <summary>
    /// Updates only the fields the tool allows and writes one history row per field that really
    /// changed; a missing case throws.
    /// </summary>
    public void Guardar(Processo p)
    {
        if (string.IsNullOrWhiteSpace(p.Designacao))
            throw new ArgumentException("O processo precisa de uma designação.");
        var atuais = Obter(p.Id) ?? throw new InvalidOperationException("Processo inexistente.");
        // antes is built from the stored row and supplies the before values for the history.
        var antes = Campos(atuais);
        // Compares the display values, after trimming and blank-to-null. Example: stored Morada
        // null, incoming "  Rua X " gives "Rua X", which differs, so one row with antes null and
        // depois "Rua X".
        var mudados = Campos(p).Where(kv => antes[kv.Key] != kv.Value).ToList();
        // With nothing changed there is no write, and atualizado_em keeps its old value.
        if (mudados.Count == 0) return;
        var agora = Agora();
        p.AtualizadoEm = agora;
        // The UPDATE below does not touch these columns; the copies keep the caller's object in
        // line with what is stored.
        p.Pasta = atuais.Pasta;
        p.CriadoEm = atuais.CriadoEm;
        p.Origem = atuais.Origem;
        p.ClasseEscrita = atuais.ClasseEscrita;
        using var c = Ligar();
        using var tx = c.BeginTransaction();
        c.Execute("""
            UPDATE processos SET ref_projetista=@RefProjetista, ref_adjudicante=@RefAdjudicante, entidade_adjudicante=@EntidadeAdjudicante,
                    designacao=@Designacao, tipo=@Tipo, morada=@Morada, concelho=@Concelho, espaco=@Espaco, entidade_licenciadora=@EntidadeLicenciadora,
                    estado=@Estado, pendente_de=@PendenteDe, responsavel=@Responsavel, contactos=@Contactos, atualizado_em=@AtualizadoEm WHERE id=@Id
            """, Parametros(p), tx);
        // History rows carry the labels and display names from Campos, not the column names.
        foreach (var (campo, depois) in mudados)
            Historico(c, tx, p.Id, campo, antes[campo], depois, agora);
        tx.Commit();
    }

    /// <summary>
    /// Stamps the local Autor; the instant is passed in so it matches the case's atualizado_em in
    /// the same transaction.
    /// </summary>
    private void Historico(SqliteConnection c, SqliteTransaction tx, string processoId, string campo, string? antes, string? depois, string agora)
        => c.Execute(
            "INSERT INTO historico (processo_id, campo, antes, depois, autor, quando) VALUES (@processoId, @campo, @antes, @depois, @autor, @agora)",
            new { processoId, campo, antes, depois, autor = Autor, agora }, tx);

    /// <summary>
    /// Example: two tanks, 1 of 2.45 and 2 of 10, give "1× 2.45 m³ … + 2× 10 m³ …". Capacities keep
    /// at most three decimals and the tank order counts, which matters because AplicarRecipientes
    /// compares these texts.
    /// </summary>
    private static string Descrever(IEnumerable<RecipienteProcesso> rs)
        => string.Join(" + ", rs.Select(r => $"{r.Quantidade}× {r.CapacidadeM3:0.###} m³ {r.Tipologia}"));

    /// <summary>
    /// Substitui os recipientes de um processo (gravação separada dos campos: a
    /// lista vem do separador Recipientes) e recalcula a documentação exigida.
    /// </summary>
    public void GuardarRecipientes(string processoId, IReadOnlyList<RecipienteProcesso> recipientes)
    {
        // Reads the current tanks first, since the history needs their text after they are
        // deleted.
        var atual = Obter(processoId) ?? throw new InvalidOperationException("Processo inexistente.");
        var agora = Agora();
        using (var c = Ligar())
        {
            using var tx = c.BeginTransaction();
            // Delete and reinsert replace the whole list, so every tank gets a new id; an empty
            // list leaves the case without tanks.
            c.Execute("DELETE FROM recipientes WHERE processo_id=@processoId", new { processoId }, tx);
            foreach (var r in recipientes)
                InserirRecipiente(c, tx, processoId, r);
            c.Execute("UPDATE processos SET atualizado_em=@agora WHERE id=@processoId", new { processoId, agora }, tx);
            // A history row is written on every save, even when the new list matches the old one.
            Historico(c, tx, processoId, "Recipientes", Descrever(atual.Recipientes), Descrever(recipientes), agora);
            tx.Commit();
        }
        // Runs after the commit so that it reads the new tanks.
        SincronizarDocumentos(processoId);
    }

    /// <summary>
    /// Guarda um ficheiro na subpasta do processo (cria-a se faltar). O nome é limpo
    /// de caracteres inválidos e, se já existe um ficheiro com esse nome, ganha " (2)",
    /// " (3)"… Devolve o caminho do ficheiro guardado.
    /// </summary>
    public string GuardarFicheiro(Processo p, string subpasta, string nome, byte[] conteudo)
    {
        // The subfolder must be one of the standard names exactly; anything else throws before the
        // disk is touched.
        if (!Subpastas.Contains(subpasta))
            throw new ArgumentException("Subpasta desconhecida.", nameof(subpasta));
        var invalidos = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        // Only the last path segment of the name is kept, so the file always lands in the chosen
        // subfolder; invalid and control characters become '_'.
        var limpo = new string(Path.GetFileName(nome).Select(ch => invalidos.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim();
        // A name that is empty after cleaning falls back to "documento.pdf".
        if (string.IsNullOrWhiteSpace(limpo))
            limpo = "documento.pdf";
        // CriarPasta rebuilds the case's tree if it was deleted, so the target folder exists.
        var dir = Path.Combine(CriarPasta(p), subpasta);
        Directory.CreateDirectory(dir);
        var baseNome = Path.GetFileNameWithoutExtension(limpo);
        var ext = Path.GetExtension(limpo);
        var caminho = Path.Combine(dir, limpo);
        // Example: if "planta.pdf" exists, "planta (2).pdf" is tried, then "planta (3).pdf", and
        // so on.
        for (var n = 2; File.Exists(caminho); n++)
            caminho = Path.Combine(dir, $"{baseNome} ({n}){ext}");
        // CreateNew throws if a file appears with that name after the check, so an existing file
        // is never overwritten.
        using var fs = new FileStream(caminho, FileMode.CreateNew);
        fs.Write(conteudo);
        return caminho;
    }

    // --- Os pedidos (uma via ⇒ um pedido) ---

    public List<Pedido> Pedidos(string processoId)
    {
        // In creation order; the UNIQUE (processo_id, via) key gives at most one row per via.
        using var c = Ligar();
        return c.Query<Pedido>(
            "SELECT id, processo_id, via, estado, numero_processo, numero_alvara, atualizado_em FROM pedidos WHERE processo_id=@processoId ORDER BY id",
            new { processoId }).ToList();
    }

    /// <summary>
    /// Cria ou atualiza o pedido de uma via. Qualquer mudança de estado/n.º/licença
    /// fica no historico.
    /// </summary>
    public void GuardarPedido(string processoId, Via via, EstadoPedido? estado, string? numeroProcesso, string? numeroAlvara)
    {
        // The previous request is read before the write, on its own connection, so the history
        // compares against what was stored.
        var antigo = Pedidos(processoId).FirstOrDefault(p => p.Via == via);
        var agora = Agora();
        using var c = Ligar();
        using var tx = c.BeginTransaction();
        // The upsert uses the UNIQUE (processo_id, via) key: a new via inserts a row, an existing
        // one is overwritten whole. An unknown processoId fails the foreign key and nothing is
        // written.
        c.Execute("""
            INSERT INTO pedidos (processo_id, via, estado, numero_processo, numero_alvara, atualizado_em) VALUES (@processoId, @via, @estado, @np, @na, @agora)
            ON CONFLICT (processo_id, via) DO UPDATE SET estado=excluded.estado, numero_processo=excluded.numero_processo,
                    numero_alvara=excluded.numero_alvara, atualizado_em=excluded.atualizado_em
            """, new { processoId, via = via.ToString(), estado = estado?.ToString(), np = Limpo(numeroProcesso), na = Limpo(numeroAlvara), agora }, tx);
        // A new request always logs its state, even when none is given: then antes is null and
        // depois "sem informação".
        if (antigo is null || antigo.Estado != estado)
            Historico(c, tx, processoId, $"Pedido {Nomes.De(via)}", Estado(antigo?.Estado), Estado(estado) ?? "sem informação", agora);
        // Numbers are compared after Limpo, so a new request with no number writes no row for it
        // (null equals null).
        if (antigo?.NumeroProcesso != Limpo(numeroProcesso))
            Historico(c, tx, processoId, $"N.º processo {Nomes.De(via)}", antigo?.NumeroProcesso, Limpo(numeroProcesso), agora);
        if (antigo?.NumeroAlvara != Limpo(numeroAlvara))
            Historico(c, tx, processoId, $"Alvará/licença {Nomes.De(via)}", antigo?.NumeroAlvara, Limpo(numeroAlvara), agora);
        // Any save of a request also advances the case's atualizado_em.
        c.Execute("UPDATE processos SET atualizado_em=@agora WHERE id=@processoId", new { processoId, agora }, tx);
        tx.Commit();
    }

    /// <summary>
    /// Keeps null as null, so history rows show an empty before value for a request that did not
    /// exist.
    /// </summary>
    internal static string? Estado(EstadoPedido? e) => e is { } x ? Nomes.De(x) : null;

    // --- As notas e os documentos (marcados por via) e o histórico ---

    public List<Nota> Notas(string processoId)
    {
        // Ordered by local insertion, not by quando, so notes received from the server can appear
        // out of time order.
        using var c = Ligar();
        return c.Query<Nota>("SELECT id, processo_id, texto, autor, quando, uid FROM notas WHERE processo_id=@processoId ORDER BY id", new { processoId }).ToList();
    }

    /// <summary>
    /// Acrescenta uma nota. A identidade (uid) gera-se aqui, na origem; sem data
    /// indicada, toma-se o instante de agora.
    /// </summary>
    public void AcrescentarNota(string processoId, string texto, string? quando = null)
    {
        // Blank text is ignored without error.
        if (string.IsNullOrWhiteSpace(texto)) return;
        // The uid is 32 hex digits with no dashes, the same form migration 3 gave older notes. A
        // given quando is stored as passed, unchecked.
        var n = new DadosNota(Guid.NewGuid().ToString("N"), texto.Trim(), Autor, quando ?? Agora());
        using var c = Ligar();
        c.Execute(
            "INSERT INTO notas (processo_id, texto, autor, quando, uid) VALUES (@processoId, @Texto, @Autor, @Quando, @Uid)",
            new { processoId, n.Texto, n.Autor, n.Quando, n.Uid });
    }

    public List<DocumentoProcesso> Documentos(string processoId)
    {
        // Ordered by via text, then by insertion.
        using var c = Ligar();
        return c.Query<DocumentoProcesso>(
            "SELECT id, processo_id, via, documento, obrigatorio, a_confirmar, entregue FROM documentos WHERE processo_id=@processoId ORDER BY via, id",
            new { processoId }).ToList();
    }

    /// <summary>
    /// Garante que o processo tem a sua documentação exigida (a matriz para a sua
    /// classe, por via): desmarca todos, marca como obrigatórios os que a matriz
    /// pede e acrescenta os que faltam. Sem classe, nenhum fica obrigatório.
    /// </summary>
    public void SincronizarDocumentos(string processoId)
    {
        // An unknown case is ignored.
        var p = Obter(processoId);
        if (p is null) return;
        // A case without a class, or of class B1, gets an empty list, so the steps below leave
        // none of its documents required.
        var matriz = p.Classe is { } classe and not ClasseInstalacao.B1 ? Matriz(classe) : new List<DocumentoMatriz>();
        using var c = Ligar();
        using var tx = c.BeginTransaction();
        // Clearing first and then setting means documents the matrix no longer asks for stay as
        // optional rows, keeping their entregue mark.
        c.Execute("UPDATE documentos SET obrigatorio=0 WHERE processo_id=@processoId", new { processoId }, tx);
        // The upsert sets obrigatorio and a_confirmar but never entregue, so what was already
        // delivered stays marked.
        foreach (var d in matriz)
            c.Execute("""
                INSERT INTO documentos (processo_id, via, documento, obrigatorio, a_confirmar) VALUES (@processoId, @via, @doc, 1, @ac)
                ON CONFLICT (processo_id, via, documento) DO UPDATE SET obrigatorio=1, a_confirmar=excluded.a_confirmar
                """, new { processoId, via = d.Via.ToString(), doc = d.Documento, ac = d.AConfirmar }, tx);
        tx.Commit();
    }

    /// <summary>Acrescenta à mão um documento a uma via do processo (se ainda não existir).</summary>
    public void AcrescentarDocumento(string processoId, Via via, string documento)
    {
        // Blank names are ignored; an existing (case, via, document) row makes this a no-op, and
        // new rows start optional and not delivered.
        if (string.IsNullOrWhiteSpace(documento)) return;
        using var c = Ligar();
        c.Execute("""
            INSERT OR IGNORE INTO documentos (processo_id, via, documento) VALUES (@processoId, @via, @documento)
            """, new { processoId, via = via.ToString(), documento = documento.Trim() });
    }

    /// <summary>O processo, a via e o documento de um DocumentoProcesso, se existir.</summary>
    private (string ProcessoId, string Via, string Documento)? Doc(int id)
    {
        using var c = Ligar();
        return c.QueryFirstOrDefault<(string, string, string)?>(
            "SELECT processo_id, via, documento FROM documentos WHERE id=@id", new { id });
    }

    /// <summary>Marca um documento como entregue/por entregar.</summary>
    public void MarcarDocumento(int id, bool entregue)
    {
        // An unknown id returns without writing.
        if (Doc(id) is null) return;
        using var c = Ligar();
        c.Execute("UPDATE documentos SET entregue=@entregue WHERE id=@id", new { id, entregue });
    }

    /// <summary>Retira um documento acrescentado à mão (os obrigatórios vêm da matriz — não se retiram).</summary>
    public bool RetirarDocumento(int id)
    {
        // True only when one row was deleted; required rows are kept by the obrigatorio=0
        // condition, and the call then returns false.
        if (Doc(id) is null) return false;
        using var c = Ligar();
        return c.Execute("DELETE FROM documentos WHERE id=@id AND obrigatorio=0", new { id }) == 1;
    }

    /// <summary>
    /// Newest first, by insertion order.
    /// </summary>
    public List<Alteracao> Historico(string processoId)
    {
        using var c = Ligar();
        return c.Query<Alteracao>(
            "SELECT processo_id, campo, antes, depois, autor, quando FROM historico WHERE processo_id=@processoId ORDER BY id DESC",
            new { processoId }).ToList();
    }

    /// <summary>
    /// Null both when the key is missing and when its stored value is null.
    /// </summary>
    public string? Definicao(string chave)
    {
        using var c = Ligar();
        return c.ExecuteScalar<string>("SELECT valor FROM definicoes WHERE chave=@chave", new { chave });
    }

    /// <summary>
    /// Inserts the key or overwrites its value; a null value is stored as NULL.
    /// </summary>
    public void GuardarDefinicao(string chave, string? valor)
    {
        using var c = Ligar();
        c.Execute("""
            INSERT INTO definicoes (chave, valor) VALUES (@chave, @valor)
            ON CONFLICT (chave) DO UPDATE SET valor=excluded.valor
            """, new { chave, valor });
    }

    // --- A sincronização, do lado de cá ---
    //
    // O que entra do servidor é aplicado aqui, com o autor e o instante da
    // operação no histórico: os campos escalares só se o valor muda; os
    // recipientes substituem os atuais se diferem; os pedidos por via; as notas
    // só se acrescentam, deduplicadas pela uid; os documentos acrescentam-se,
    // retiram-se ou marcam-se.

    /// <summary>Lê o pacote de uma operação.</summary>
    private T Ler<T>(OperacaoSync op)
        => JsonSerializer.Deserialize<T>(op.Dados, JsonSync)
           ?? throw new JsonException("Operação vazia.");

    /// <summary>
    /// Aplica uma operação vinda do servidor. Devolve se teve efeito; um pacote
    /// ilegível não tem.
    /// </summary>
    public bool AplicarRemota(OperacaoSync op)
    {
        // Only unreadable payloads (JsonException) are turned into false; database and validation
        // errors still propagate to the caller.
        try
        {
            // Checked once: only a "processo" operation may create a case, and every other type
            // needs an existing one, otherwise it falls to the default branch.
            var novo = Obter(op.ProcessoId) is null;
            switch (op.Tipo)
            {
                case "processo":
                {
                    var d = Ler<DadosProcesso>(op);
                    if (novo)
                    {
                        CriarRemoto(op, d);
                        return true;
                    }
                    var mudou = false;
                    // Each field is applied in its own transaction with its own history row; |=
                    // keeps applying the rest after one returns true.
                    foreach (var (campo, valor) in d.Campos)
                        mudou |= AplicarCampo(op, campo, valor);
                    // A null list means the tanks were not sent, unlike an empty list, which
                    // removes them all.
                    if (d.Recipientes is not null)
                        mudou |= AplicarRecipientes(op, d.Recipientes);
                    return mudou;
                }
                case "campo" when !novo:
                {
                    var d = Ler<DadosCampo>(op);
                    return AplicarCampo(op, d.Coluna, d.Valor);
                }
                case "recipientes" when !novo:
                    return AplicarRecipientes(op, Ler<DadosRecipientes>(op).Lista);
                case "pedido" when !novo:
                    return AplicarPedido(op, Ler<DadosPedido>(op));
                case "nota" when !novo:
                {
                    var d = Ler<DadosNota>(op);
                    using var c = Ligar();
                    // The unique uid makes a note delivered twice insert 0 rows the second time,
                    // and the result is then false.
                    return c.Execute("""
                        INSERT OR IGNORE INTO notas (processo_id, texto, autor, quando, uid)
                        VALUES (@p, @Texto, @Autor, @Quando, @Uid)
                        """, new { p = op.ProcessoId, d.Texto, d.Autor, d.Quando, d.Uid }) == 1;
                }
                case "documento" when !novo:
                {
                    var d = Ler<DadosDocumento>(op);
                    // A via that is not a Via member is rejected before any write.
                    if (!Enum.TryParse<Via>(d.Via, out var via))
                        return false;
                    using var c = Ligar();
                    // A missing Entregue is taken as false.
                    var p = new
                    {
                        p = op.ProcessoId,
                        d.Via,
                        d.Documento,
                        e = d.Entregue ?? false,
                    };
                    // Each action counts only when exactly one row changes: adding an existing
                    // document, removing a required one, or marking with the flag it already has
                    // (entregue<>@e) all return false; an unknown action is false.
                    return d.Acao switch
                    {
                        "acrescentar" => c.Execute("""
                            INSERT OR IGNORE INTO documentos (processo_id, via, documento) VALUES (@p, @Via, @Documento)
                            """, p) == 1,
                        "retirar" => c.Execute("""
                            DELETE FROM documentos WHERE processo_id=@p AND via=@Via AND documento=@Documento AND obrigatorio=0
                            """, p) == 1,
                        "marcar" => c.Execute("""
                            UPDATE documentos SET entregue=@e WHERE processo_id=@p AND via=@Via AND documento=@Documento AND entregue<>@e
                            """, p) == 1,
                        _ => false,
                    };
                }
                default:
                    return false; // tipo desconhecido ou processo inexistente
            }
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a case from the received column map and stores it like Criar, but stamps its creation
    /// record with the remote author and instant.
    /// </summary>
    private void CriarRemoto(OperacaoSync op, DadosProcesso d)
    {
        var p = new Processo
        {
            Id = op.ProcessoId,
            RefProjetista = Campo("ref_projetista"),
            RefAdjudicante = Campo("ref_adjudicante"),
            EntidadeAdjudicante = Campo("entidade_adjudicante"),
            Designacao = Campo("designacao") ?? "(sem designação)",
            Tipo = Campo("tipo"),
            Morada = Campo("morada"),
            Concelho = Campo("concelho"),
            Espaco = Campo("espaco") == "Publico" ? "Publico" : "Privado",
            EntidadeLicenciadora = Campo("entidade_licenciadora"),
            ClasseEscrita = Campo("classe_escrita"),
            Estado = Enum.TryParse<EstadoProcesso>(Campo("estado"), out var e) ? e : null,
            PendenteDe = Enum.TryParse<PendenteDe>(Campo("pendente_de"), out var pe) ? pe : null,
            Responsavel = Campo("responsavel"),
            Contactos = Campo("contactos"),
            Origem = Campo("origem"),
        };
        // Blank or missing columns become null and the rest are trimmed, as Limpo does for local
        // input.
        string? Campo(string coluna)
        {
            var v = d.Campos.GetValueOrDefault(coluna);
            return v is { } s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
        }
        var agora = Agora();
        p.CriadoEm = p.AtualizadoEm = agora;
        // The folder name is chosen locally, so it can differ between users who receive the same
        // case.
        p.Pasta = PastaLivre(NomePasta(p));
        using (var c = Ligar())
        {
            using var tx = c.BeginTransaction();
            c.Execute("""
                INSERT INTO processos (id, ref_projetista, ref_adjudicante, entidade_adjudicante, designacao, tipo,
                         morada, concelho, espaco, entidade_licenciadora, classe_escrita, estado, pendente_de, responsavel, contactos,
                         pasta, origem, criado_em, atualizado_em) VALUES (@Id, @RefProjetista, @RefAdjudicante, @EntidadeAdjudicante, @Designacao, @Tipo,
                         @Morada, @Concelho, @Espaco, @EntidadeLicenciadora, @ClasseEscrita, @Estado, @PendenteDe, @Responsavel, @Contactos,
                         @Pasta, @Origem, @CriadoEm, @AtualizadoEm)
                """, Parametros(p), tx);
            // A null list inserts no tanks.
            foreach (var r in d.Recipientes ?? [])
                InserirRecipiente(c, tx, p.Id, Recipiente(r));
            // criado_em and atualizado_em come from the local clock; only this history row carries
            // the remote author and instant, with "sincronizado" in depois.
            HistoricoDe(c, tx, p.Id, "criado", null, "sincronizado", op.Autor, op.Quando);
            tx.Commit();
        }
        CriarPasta(p);
        SincronizarDocumentos(p.Id);
    }

    /// <summary>
    /// Converts a received tank into the local model; the tipologia must be a Tipologia member
    /// name.
    /// </summary>
    private static RecipienteProcesso Recipiente(DadosRecipiente r) => new()
    {
        Tipologia = Enum.Parse<Tipologia>(r.Tipologia),
        Quantidade = r.Quantidade,
        CapacidadeM3 = r.CapacidadeM3,
    };

    /// <summary>O rótulo de cada coluna aplicável remotamente.</summary>
    public static readonly (string Coluna, string Rotulo)[] CamposSync =
    [
        ("ref_projetista", "Nº ref. projetista"),
        ("ref_adjudicante", "Nº ref. adjudicante"),
        ("entidade_adjudicante", "Entidade Adjudicante"),
        ("designacao", "Designação"),
        ("tipo", "Tipo"),
        ("morada", "Morada"),
        ("concelho", "Concelho"),
        ("espaco", "Espaço"),
        ("entidade_licenciadora", "Entidade licenciadora"),
        ("classe_escrita", "Classe escrita"),
        ("estado", "Estado do Processo"),
        ("pendente_de", "À espera de"),
        ("responsavel", "Responsável"),
        ("contactos", "Contactos"),
        ("origem", "Origem"),
    ];

    /// <summary>
    /// A column missing from CamposSync yields null, because the default tuple has a null Rotulo;
    /// AplicarCampo stops there, before the name reaches the SQL text.
    /// </summary>
    private static string? Rotulo(string coluna) => CamposSync.FirstOrDefault(c => c.Coluna == coluna).Rotulo;

    /// <summary>
    /// O valor de uma coluna, como se guarda (reutilizado para o historico e para
    /// comparar com o que chega).
    /// </summary>
    public static string? ValorCampo(Processo p, string coluna) => coluna switch
    {
        "ref_projetista" => Limpo(p.RefProjetista),
        "ref_adjudicante" => Limpo(p.RefAdjudicante),
        "entidade_adjudicante" => Limpo(p.EntidadeAdjudicante),
        "designacao" => p.Designacao.Trim(),
        "tipo" => Limpo(p.Tipo),
        "morada" => Limpo(p.Morada),
        "concelho" => Limpo(p.Concelho),
        "espaco" => p.Espaco == "Publico" ? "Publico" : "Privado",
        "entidade_licenciadora" => Limpo(p.EntidadeLicenciadora),
        "classe_escrita" => Limpo(p.ClasseEscrita),
        "estado" => p.Estado?.ToString(),
        "pendente_de" => p.Estado == EstadoProcesso.Pendente ? p.PendenteDe?.ToString() : null,
        "responsavel" => Limpo(p.Responsavel),
        "contactos" => Limpo(p.Contactos),
        "origem" => Limpo(p.Origem),
        _ => throw new ArgumentException($"Campo desconhecido: {coluna}"),
    };

    /// <summary>O valor guardado, como aparece no histórico da ficha (nomes, não os da chave).</summary>
    private static string? Exibir(string coluna, string? valor) => coluna switch
    {
        "estado" when Enum.TryParse<EstadoProcesso>(valor, out var e) => Nomes.De(e),
        "pendente_de" when Enum.TryParse<PendenteDe>(valor, out var p) => Nomes.De(p),
        _ => valor,
    };

    /// <summary>
    /// Unlike Historico, the author and instant are those given by the operation.
    /// </summary>
    private void HistoricoDe(SqliteConnection c, SqliteTransaction tx, string processoId,
        string campo, string? antes, string? depois, string autor, string quando)
        => c.Execute("""
            INSERT INTO historico (processo_id, campo, antes, depois, autor, quando)
            VALUES (@processoId, @campo, @antes, @depois, @autor, @quando)
            """, new { processoId, campo, antes, depois, autor, quando }, tx);
    /// <summary>
    /// Aplica um campo escalar do processo (vindo do servidor), se o valor que
    /// chega difere do que está. Sem efeito, devolve falso (não há nada a contar).
    /// </summary>
    private bool AplicarCampo(OperacaoSync op, string coluna, string? valor)
    {
        var rotulo = Rotulo(coluna);
        if (rotulo is null) return false;
        // AplicarRemota only reaches here for a case that exists.
        var atual = Obter(op.ProcessoId)!;
        // Same blank-to-null and trim as Limpo, so received values compare with ValorCampo on
        // equal terms.
        var novo = string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
        if (coluna == "designacao" && novo is null)
            return false; // o processo não pode ficar sem designação
        // Anything other than exactly "Publico" becomes "Privado"; for example "publico" is stored
        // as "Privado".
        if (coluna == "espaco")
            novo = novo == "Publico" ? "Publico" : "Privado";
        // An unknown state is rejected, but null is accepted and clears the state.
        if (coluna == "estado" && novo is not null
            && !Enum.TryParse<EstadoProcesso>(novo, out _))
            return false; // estado desconhecido
        if (coluna == "pendente_de" && novo is not null
            && !Enum.TryParse<PendenteDe>(novo, out _))
            return false;
        // ValorCampo gives the stored value in the same normalised form, so an operation that
        // arrives twice makes no second change.
        var antes = ValorCampo(atual, coluna);
        if (antes == novo)
            return false; // já cá está
        using var c = Ligar();
        using var tx = c.BeginTransaction();
        // The column name goes into the SQL text; it can only be one of the CamposSync names,
        // checked above. atualizado_em uses the local clock.
        c.Execute($"UPDATE processos SET {coluna}=@novo, atualizado_em=@agora WHERE id=@id",
            new { novo, agora = Agora(), id = op.ProcessoId }, tx);
        // History shows the label and display names rather than the column and enum texts.
        HistoricoDe(c, tx, op.ProcessoId, rotulo, Exibir(coluna, antes), Exibir(coluna, novo),
            op.Autor, op.Quando);
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Aplica os recipientes (vindos do servidor): substitui os atuais e
    /// recalcula a documentação exigida.
    /// </summary>
    private bool AplicarRecipientes(OperacaoSync op, List<DadosRecipiente> lista)
    {
        // Invalid tanks (quantity below 1, capacity not positive, unknown tipologia) are dropped
        // rather than failing the whole list. Example: with one tank of quantity 0 and one valid
        // tank, only the valid one is kept.
        var recipientes = lista
            .Where(r => r.Quantidade >= 1 && r.CapacidadeM3 > 0
                        && Enum.TryParse<Tipologia>(r.Tipologia, out _))
            .Select(Recipiente)
            .ToList();
        var atual = Obter(op.ProcessoId)!;
        // Compares the description texts, so the same tanks in the same order produce no write and
        // no history row.
        if (Descrever(atual.Recipientes) == Descrever(recipientes))
            return false; // mesmo conteúdo: nada a contar
        using (var c = Ligar())
        {
            using var tx = c.BeginTransaction();
            // Delete and reinsert in one transaction, as in GuardarRecipientes.
            c.Execute("DELETE FROM recipientes WHERE processo_id=@p", new { p = op.ProcessoId }, tx);
            foreach (var r in recipientes)
                InserirRecipiente(c, tx, op.ProcessoId, r);
            c.Execute("UPDATE processos SET atualizado_em=@agora WHERE id=@p",
                new { p = op.ProcessoId, agora = Agora() }, tx);
            HistoricoDe(c, tx, op.ProcessoId, "Recipientes", Descrever(atual.Recipientes),
                Descrever(recipientes), op.Autor, op.Quando);
            tx.Commit();
        }
        // Runs after the commit so the new tanks decide the required documents.
        SincronizarDocumentos(op.ProcessoId);
        return true;
    }

    /// <summary>Aplica o pedido de uma via (vindo do servidor).</summary>
    private bool AplicarPedido(OperacaoSync op, DadosPedido d)
    {
        // A via that is not a Via member is ignored.
        if (!Enum.TryParse<Via>(d.Via, out var via))
            return false;
        // A missing or unknown state becomes null rather than rejecting the operation.
        EstadoPedido? estado =
            Enum.TryParse<EstadoPedido>(d.Estado, out var e) ? e : null;
        var atual = Pedidos(op.ProcessoId).FirstOrDefault(p => p.Via == via);
        var numero = Limpo(d.NumeroProcesso);
        var alvara = Limpo(d.NumeroAlvara);
        // Nothing differs from what is stored, so a repeated operation adds no history.
        if (atual is not null
            && atual.Estado == estado && atual.NumeroProcesso == numero && atual.NumeroAlvara == alvara)
            return false;
        // No request exists and the operation carries nothing, so no empty row is created.
        if (atual is null && estado is null && numero is null && alvara is null)
            return false; // nada a registar
        var agora = Agora();
        using var c = Ligar();
        using var tx = c.BeginTransaction();
        c.Execute("""
            INSERT INTO pedidos (processo_id, via, estado, numero_processo, numero_alvara, atualizado_em) VALUES (@p, @via, @estado, @np, @na, @agora)
            ON CONFLICT (processo_id, via) DO UPDATE SET estado=excluded.estado, numero_processo=excluded.numero_processo,
                    numero_alvara=excluded.numero_alvara, atualizado_em=excluded.atualizado_em
            """, new { p = op.ProcessoId, via = via.ToString(), estado = estado?.ToString(),
            np = numero, na = alvara, agora }, tx);
        // Each of the three values gets its own history row only when it differs from what was
        // stored; for a new request the before value is null.
        if (atual is null && estado is not null || atual?.Estado != estado)
            HistoricoDe(c, tx, op.ProcessoId, $"Pedido {Nomes.De(via)}",
                Estado(atual?.Estado), Estado(estado) ?? "sem informação", op.Autor, op.Quando);
        if (atual?.NumeroProcesso != numero)
            HistoricoDe(c, tx, op.ProcessoId, $"N.º processo {Nomes.De(via)}",
                atual?.NumeroProcesso, numero, op.Autor, op.Quando);
        if (atual?.NumeroAlvara != alvara)
            HistoricoDe(c, tx, op.ProcessoId, $"Alvará/licença {Nomes.De(via)}",
                atual?.NumeroAlvara, alvara, op.Autor, op.Quando);
        // The case's atualizado_em moves to the local instant, not the operation's.
        c.Execute("UPDATE processos SET atualizado_em=@agora WHERE id=@p",
            new { p = op.ProcessoId, agora }, tx);
        tx.Commit();
        return true;
    }
}
