using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using REU.Core.Models;

namespace REU.Core.Data;

/// <summary>
/// Gere multiplas bases de dados (uma por ano)
/// </summary>
public static class DatabaseManager
{
  /// <summary>
  /// Pasta base onde estao as bases de dados
  /// </summary>
  private static string? _baseDir;
  public static string BaseDir
  {
    // An empty or null value falls back to LocalApplicationData/REU/dados, so setting "" restores
    // the default folder.
    get => string.IsNullOrEmpty(_baseDir)
      ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "REU", "dados")
      : _baseDir;
    set
    {
      _baseDir = value;
      // Only a non-empty path is created; the default folder is created by the static constructor.
      if (!string.IsNullOrEmpty(_baseDir))
      {
        Directory.CreateDirectory(_baseDir);
      }
    }
  }

  static DatabaseManager()
  {
    // Garantir que a pasta existe
    Directory.CreateDirectory(BaseDir);
  }

  /// <summary>
  /// Obter path da base de dados para um ano
  /// </summary>
  public static string GetDatabasePath(int Ano)
  {
    return Path.Combine(BaseDir, $"reu{Ano}.db");
  }

  /// <summary>
  /// Listar todos os anos com base de dados
  /// </summary>
  public static List<int> ListarAnosDisponiveis()
  {
    if (!Directory.Exists(BaseDir))
    {
      return new List<int>();
    }

    var anos = new List<int>();
    foreach (var file in Directory.GetFiles(BaseDir, "reu*.db"))
    {
      var filename = Path.GetFileNameWithoutExtension(file);
      // Needs at least "reu" plus four characters, e.g. "reu2024" gives 2024; shorter or
      // non-numeric names are skipped.
      if (filename.Length >= 7)
      {
        if (int.TryParse(filename.Substring(3), out var ano))
        {
          anos.Add(ano);
        }
      }
    }

    // Newest year first; ObterAnoMaisRecente relies on this order.
    return anos.OrderByDescending(A => A).ToList();
  }

  /// <summary>
  /// Verificar se base de dados existe
  /// </summary>
  public static bool ExisteAno(int Ano)
  {
    var path = GetDatabasePath(Ano);
    return File.Exists(path);
  }

  /// <summary>
  /// Obter ano mais recente ou null
  /// </summary>
  public static int? ObterAnoMaisRecente()
  {
    var anos = ListarAnosDisponiveis();
    // Null when no year files exist.
    return anos.Any() ? anos.First() : null;
  }

  /// <summary>
  /// Criar novo ano (base nova, possivelmente vazia)
  /// </summary>
  public static async Task CriarNovoAnoAsync(int Ano, DbContextOptions<REUDbContext> Options)
  {
    var dbPath = GetDatabasePath(Ano);

    // Garantir que o diretorio existe
    var directory = Path.GetDirectoryName(dbPath);
    Directory.CreateDirectory(directory!);

    // Criar novas opcoes com o path correto
    var newOptions = new DbContextOptionsBuilder<REUDbContext>(Options)
      .UseSqlite($"Data Source={dbPath}")
      .Options;

    using var Context = new REUDbContext(newOptions);
    // Creates the schema only if the file has no database yet.
    await Context.Database.EnsureCreatedAsync();
  }

  /// <summary>
  /// Criar novo ano copiando dados de um ano existente
  /// </summary>
  public static async Task CriarNovoAnoComCopiaAsync(int AnoNovo, int AnoOrigem, DbContextOptions<REUDbContext> OptionsBase, bool CopiarCV, bool CopiarEntidades, bool CopiarViticultores, bool CopiarLimites, bool CopiarMatriculas)
  {
    var PathNovo = GetDatabasePath(AnoNovo);
    var PathOrigem = GetDatabasePath(AnoOrigem);

    // The source year must already exist and the new one must not: copying into an existing file
    // would append duplicate rows, and a failed copy would delete that year's data.
    if (!File.Exists(PathOrigem))
    {
      throw new InvalidOperationException($"Base de dados de origem nao encontrada: {PathOrigem}");
    }
    if (File.Exists(PathNovo))
    {
      throw new InvalidOperationException($"Base de dados de destino ja existe: {PathNovo}");
    }

    // Criar diretorio se nao existir
    var Dir = Path.GetDirectoryName(PathNovo);
    Directory.CreateDirectory(Dir!);

    // Criar novas opções para o ano novo
    var OptionsOrigem = new DbContextOptionsBuilder<REUDbContext>(OptionsBase)
        .UseSqlite($"Data Source={PathOrigem}").Options;
    var OptionsNova = new DbContextOptionsBuilder<REUDbContext>(OptionsBase)
        .UseSqlite($"Data Source={PathNovo}").Options;

    using var DbOrigem = new REUDbContext(OptionsOrigem);
    using var DbNovo = new REUDbContext(OptionsNova);
    // Criar base de dados nova
    await DbNovo.Database.EnsureCreatedAsync();

    // Copiar dados
    var Transacao = await DbNovo.Database.BeginTransactionAsync();
    try
    {
      // Mapear IDs de CV (se copiar CV)
      var MapaCentroVinicoIds = new Dictionary<int, int>();

      if (CopiarCV)
      {
        var CVs = await DbOrigem.CentrosVinicos.ToListAsync();
        foreach (var cv in CVs)
        {
          var IdAntigo = cv.Id;
          var NovoCentro = new CentroVinico
          {
            NumeroIVV = cv.NumeroIVV,
            Dicofre = cv.Dicofre,
            Localizacao = cv.Localizacao
          };
          DbNovo.CentrosVinicos.Add(NovoCentro);
          // SaveChanges per row so the database assigns NovoCentro.Id, which the map needs before
          // later entities can point at it.
          await DbNovo.SaveChangesAsync();
          MapaCentroVinicoIds[IdAntigo] = NovoCentro.Id;
        }
      }

      // Mapear IDs de Entidade (se copiar entidades)
      var MapaEntidadeIds = new Dictionary<int, int>();

      if (CopiarEntidades)
      {
        var Entidades = await DbOrigem.Entidades.ToListAsync();
        foreach (var ent in Entidades)
        {
          var IdAntigo = ent.Id;
          var NovoEnt = new Entidade
          {
            NumeroEntidade = ent.NumeroEntidade,
            Nome = ent.Nome,
            Username = ent.Username,
            CentroVinicoId = (CopiarCV && MapaCentroVinicoIds.ContainsKey(ent.CentroVinicoId))
                          ? MapaCentroVinicoIds[ent.CentroVinicoId]
                          : 0
          };
          DbNovo.Entidades.Add(NovoEnt);
          await DbNovo.SaveChangesAsync();
          MapaEntidadeIds[IdAntigo] = NovoEnt.Id;
        }
      }

      // Copiar Viticultores (se copiar)
      if (CopiarViticultores)
      {
        var Viticultores = await DbOrigem.Viticultores.ToListAsync();
        foreach (var vit in Viticultores)
        {
          var NovoVit = new Viticultor
          {
            NumeroViticultor = vit.NumeroViticultor,
            EntidadeId = (MapaEntidadeIds.TryGetValue(vit.EntidadeId, out var entId)) ? entId : 0,
            Nome = vit.Nome,
            CentroVinicoId = (MapaCentroVinicoIds.TryGetValue(vit.CentroVinicoId, out var cvId)) ? cvId : 0
          };
          DbNovo.Viticultores.Add(NovoVit);
          await DbNovo.SaveChangesAsync();
        }
      }
      // Limits are copied only when entities and growers are copied too, and only if the
      // wine-centre map has entries; otherwise the whole loop adds nothing and SaveChanges writes
      // no rows.
      if (CopiarLimites && CopiarEntidades && CopiarViticultores)
      {
        var Limites = await DbOrigem.LimitesProducao.ToListAsync();
        foreach (var l in Limites)
        {
          // Só copiar se o mapa de IDs estiver preenchido
          if (MapaCentroVinicoIds.Count > 0)
          {
            var NovoLim = new LimiteProducao
            {
              EntidadeId = MapaEntidadeIds.TryGetValue(l.EntidadeId, out var entId) ? entId : 0,
              NumeroViticultor = l.NumeroViticultor,
              Limite = l.Limite,
              QuantidadeAno = 0
            };
            DbNovo.LimitesProducao.Add(NovoLim);
          }
        }
        await DbNovo.SaveChangesAsync();
      }

      // Copiar Matrículas (se copiar)
      if (CopiarMatriculas)
      {
        var Matriculas = await DbOrigem.Matriculas.ToListAsync();
        foreach (var mat in Matriculas)
        {
          var NovaMat = new Matricula
          {
            NumeroMatricula = mat.NumeroMatricula,
            CentroVinicoId = (MapaCentroVinicoIds.TryGetValue(mat.CentroVinicoId, out var cvId))
                          ? cvId
                          : mat.CentroVinicoId
          };
          DbNovo.Matriculas.Add(NovaMat);
        }
        await DbNovo.SaveChangesAsync();
      }

      await Transacao.CommitAsync();
    }
    catch
    {
      // On any failure the transaction is rolled back and the new file deleted, so a half-copied
      // year is not listed later by ListarAnosDisponiveis; the original exception is rethrown.
      await Transacao.RollbackAsync();

      // Apagar base de dados corrompida (e as ligacoes em pool que ainda a seguram)
      if (File.Exists(PathNovo))
      {
        SqliteConnection.ClearAllPools();
        File.Delete(PathNovo);
      }

      throw;
    }
    finally
    {
      await Transacao.DisposeAsync();
    }
  }

  /// <summary>
  /// Extrair ano do caminho da BD
  /// </summary>
  public static int ExtrairAnoDoCaminho(string DbPath)
  {
    var Nome = Path.GetFileNameWithoutExtension(DbPath);

    // Extrair o numero (reuYYYY)
    if (Nome.Length >= 7 && Nome.StartsWith("reu"))
    {
      var PartNumerica = Nome[3..];
      if (int.TryParse(PartNumerica, out var Ano))
      {
        return Ano;
      }
    }

    // Se nao conseguir extrair, retornar ano atual
    return DateTime.Now.Year;
  }

  /// <summary>
  /// Criar DbContextOptions para um ano
  /// </summary>
  public static DbContextOptions<REUDbContext> CreateOptionsForYear(int Ano, DbContextOptions<REUDbContext> OptionsBase)
  {
    var DbPath = GetDatabasePath(Ano);
    return new DbContextOptionsBuilder<REUDbContext>(OptionsBase)
      .UseSqlite($"Data Source={DbPath}")
      .Options;
  }
}
