/*
 * Configures the Entity Framework Core mapping for Playlist: Id as key, required name and source
 * columns, and a date that the database sets.
 */
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObsaNo.EntityFramework.Configurations;

public class PlaylistConfig : IEntityTypeConfiguration<Playlist>
{
    public void Configure(EntityTypeBuilder<Playlist> builder)
    {
        builder.HasKey(p => p.Id);

        builder.Property(p => p.Name).IsRequired();
        builder.Property(p => p.Source).IsRequired();
        builder.Property(p => p.SourceType).IsRequired();
        
        // DateAdded defaults to CURRENT_TIMESTAMP on insert, and ignoring it before save keeps any
        // value set in code from being sent on insert.
        builder
            .Property(p => p.DateAdded)
            .HasDefaultValueSql("CURRENT_TIMESTAMP")
            .ValueGeneratedOnAdd()
            .Metadata.SetBeforeSaveBehavior(PropertySaveBehavior.Ignore);
    }
}
