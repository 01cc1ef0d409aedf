/*
 * Configures the Entity Framework Core mapping for Tag, with Id as key and a non-nullable Name.
 */
using ObsaNo.DTO.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObsaNo.EntityFramework.Configurations;

public class TagConfig : IEntityTypeConfiguration<Tag>
{
    public void Configure(EntityTypeBuilder<Tag> builder)
    {
        builder.HasKey(c => c.Id);

        builder.Property(c => c.Name).IsRequired();
    }
}
