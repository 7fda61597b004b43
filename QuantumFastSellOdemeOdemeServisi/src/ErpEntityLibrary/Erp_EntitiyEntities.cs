/*
 * Entity Framework context over the ERP database, exposing the document, material, collection,
 * warehouse, payment type, payment task and POS tables through the entity classes. The connection
 * comes from the SqlAdi, SqlDatabase, SqlUser and SqlUserPass settings. The model is mapped onto
 * existing tables without creating or changing the schema.
 */
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SqlClient;

namespace ErpEntityLibrary
{
    // ERP veritabani (SqlDatabase) baglami; tablo adlari db/schema.sql ile ayni.
    public class Erp_EntitiyEntities : DbContext
    {
        /// <summary>
        /// Passing a null initializer stops Entity Framework from creating or checking the database
        /// for this context.
        /// </summary>
        static Erp_EntitiyEntities()
        {
            Database.SetInitializer<Erp_EntitiyEntities>(null);
        }

        public Erp_EntitiyEntities()
            : base(BuildConnectionString())
        {
        }

        public DbSet<Belgeler> Belgeler { get; set; }
        public DbSet<BelgeDetaylari> BelgeDetaylari { get; set; }
        public DbSet<Malzemeler> Malzemeler { get; set; }
        public DbSet<BelgeParcaliTahsilatlari> BelgeParcaliTahsilatlari { get; set; }
        public DbSet<MalzemeAmbarlari> MalzemeAmbarlari { get; set; }
        public DbSet<PerakendeOdemeTipleri> PerakendeOdemeTipleri { get; set; }
        public DbSet<RestaurantOdemeGorevleri> RestaurantOdemeGorevleri { get; set; }
        public DbSet<YazarKasaPoslar> YazarKasaPoslar { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, Entity Framework would pluralize the entity class names when it
            // derives table names.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // BelgeId and MalzemeId do not match the Id or ClassNameId key convention, so the keys
            // are declared explicitly; the other entities rely on their Id or ID property.
            modelBuilder.Entity<Belgeler>().HasKey(b => b.BelgeId);
            modelBuilder.Entity<Malzemeler>().HasKey(m => m.MalzemeId);
        }

        /// <summary>
        /// Uses SQL authentication with the configured user and password.
        /// </summary>
        private static string BuildConnectionString()
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = ConfigurationManager.AppSettings["SqlAdi"],
                InitialCatalog = ConfigurationManager.AppSettings["SqlDatabase"],
                UserID = ConfigurationManager.AppSettings["SqlUser"],
                Password = ConfigurationManager.AppSettings["SqlUserPass"]
            };
            return csb.ConnectionString;
        }
    }
}
