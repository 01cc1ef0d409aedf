/*
 * Exposes sets for playlists, channels, groups, tags and channel-tag links. OnModelCreating
 * applies every IEntityTypeConfiguration class in this assembly, so the table mapping lives in
 * those classes.
 */
using Microsoft.EntityFrameworkCore;
using ObsaNo.DTO.Models.Entities;

namespace ObsaNo.EntityFramework;

public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<Playlist> Playlists => Set<Playlist>();
    public DbSet<Channel> Channels => Set<Channel>();
    public DbSet<ChannelGroup> ChannelGroups => Set<ChannelGroup>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<ChannelTag> ChannelTags => Set<ChannelTag>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(AppDbContext).Assembly);
    }
}
