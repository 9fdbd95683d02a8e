/*
 * EF Core context over a SQLite database, with one set per entity. The connection string is a
 * static field read in OnConfiguring, so changing it affects only contexts configured afterwards.
 */
using Microsoft.EntityFrameworkCore;

namespace Briretro.DAL.EF.DAL
{
    public class MeldeviaContainer : DbContext
    {
        public static string ConnectionString = "Data Source=meldevia.db";

        public DbSet<Principal> Principals { get; set; }
        public DbSet<Channel> Channels { get; set; }
        public DbSet<Item> Items { get; set; }
        public DbSet<ItemRead> ItemReads { get; set; }
        public DbSet<Comment> Comments { get; set; }
        public DbSet<Mention> Mentions { get; set; }
        public DbSet<ContentType> ContentTypes { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Self-referencing tree: Childs is keyed by ParentId and has no back navigation.
            modelBuilder.Entity<Channel>().HasMany(c => c.Childs).WithOne().HasForeignKey(c => c.ParentId);
            // Readers and Followers each get their own named join table to Principal.
            modelBuilder.Entity<Channel>().HasMany(c => c.Readers).WithMany().UsingEntity("ChannelReaders");
            modelBuilder.Entity<Channel>().HasMany(c => c.Followers).WithMany().UsingEntity("ChannelFollowers");
            // Seeds content type 1, "RSS", when the schema is created.
            modelBuilder.Entity<ContentType>().HasData(new ContentType { Id = 1, Name = "RSS" });
        }
    }
}
