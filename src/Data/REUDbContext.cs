using Microsoft.EntityFrameworkCore;
using REU.Core.Models;

namespace REU.Core.Data;

/// <summary>
/// Contexto de um ficheiro anual (reuAAAA.db); o caminho vem das opcoes criadas pelo DatabaseManager.
/// </summary>
public class REUDbContext : DbContext
{
    public REUDbContext(DbContextOptions<REUDbContext> Options) : base(Options)
    {
    }

    public DbSet<CentroVinico> CentrosVinicos => Set<CentroVinico>();
    public DbSet<Entidade> Entidades => Set<Entidade>();
    public DbSet<Viticultor> Viticultores => Set<Viticultor>();
    public DbSet<LimiteProducao> LimitesProducao => Set<LimiteProducao>();
    public DbSet<Matricula> Matriculas => Set<Matricula>();
    public DbSet<RegistoSubmissao> RegistosSubmissao => Set<RegistoSubmissao>();
    public DbSet<ErroSubmissao> ErrosSubmissao => Set<ErroSubmissao>();
    public DbSet<LinhaEntrega> LinhasEntrega => Set<LinhaEntrega>();

    protected override void OnModelCreating(ModelBuilder ModelBuilder)
    {
        ModelBuilder.Entity<Viticultor>(V =>
        {
            V.HasKey(X => new { X.EntidadeId, X.NumeroViticultor });
            V.HasOne(X => X.CentroVinico).WithMany().HasForeignKey(X => X.CentroVinicoId).OnDelete(DeleteBehavior.Restrict);
            V.HasOne(X => X.Entidade).WithMany().HasForeignKey(X => X.EntidadeId).OnDelete(DeleteBehavior.Cascade);
        });

        ModelBuilder.Entity<LinhaEntrega>(L =>
        {
            L.HasOne(X => X.Viticultor).WithMany(V => V.Linhas).HasForeignKey(X => new { X.EntidadeId, X.NumeroViticultor });
            L.HasOne(X => X.ConcelhoFreguesia).WithMany().HasForeignKey(X => X.Dicofre).HasPrincipalKey(C => C.Dicofre);
        });

        ModelBuilder.Entity<LimiteProducao>()
            .HasOne(X => X.Viticultor).WithMany(V => V.Limites).HasForeignKey(X => new { X.EntidadeId, X.NumeroViticultor });

        ModelBuilder.Entity<Matricula>()
            .HasIndex(X => new { X.CentroVinicoId, X.NumeroMatricula }).IsUnique();
    }
}
