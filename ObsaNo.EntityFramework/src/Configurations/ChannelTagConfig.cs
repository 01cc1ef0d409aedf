/*
 * Configures the Entity Framework Core mapping for ChannelTag, the link rows joining one Channel
 * to one Tag.
 */
using ObsaNo.DTO.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObsaNo.EntityFramework.Configurations;

public class ChannelTagConfig : IEntityTypeConfiguration<ChannelTag>
{
    public void Configure(EntityTypeBuilder<ChannelTag> builder)
    {
        builder.HasKey(ct => ct.Id);

        builder
            .HasOne<Channel>(x => x.Channel)
            .WithMany(c => c.ChannelTags)
            .HasForeignKey(ct => ct.ChannelId);

        // The empty WithMany() gives Tag no collection navigating back to its ChannelTag rows.
        builder
            .HasOne<Tag>(x => x.Tag)
            .WithMany()
            .HasForeignKey(ct => ct.TagId);

        // Unique over the pair, so one channel cannot hold the same tag twice.
        builder.HasIndex(ct => new { ct.ChannelId, ct.TagId }).IsUnique();
    }
}
