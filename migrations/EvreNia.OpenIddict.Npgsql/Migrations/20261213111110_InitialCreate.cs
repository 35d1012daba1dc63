/*
 * Creates the PostgreSQL schema for OpenIddict's Entity Framework Core store: applications,
 * scopes, authorizations and tokens, each keyed by a text Id. Authorizations reference
 * applications, and tokens reference both applications and authorizations. None of these foreign
 * keys cascades, and all of them are nullable. Up creates the tables in dependency order and then
 * adds the lookup and uniqueness indexes. Down drops the tables so that no table is dropped while
 * another still references it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvreNia.OpenIddict.Npgsql.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Client registrations. Columns such as Permissions, RedirectUris and Requirements
            // each hold a whole serialized list in one text column, so they carry no length cap.
            // The short code-like values are capped at 50 or 100 characters.
            migrationBuilder.CreateTable(
                name: "OpenIddictApplications",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ApplicationType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ClientId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    ClientSecret = table.Column<string>(type: "text", nullable: true),
                    ClientType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ConcurrencyToken = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ConsentType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    DisplayName = table.Column<string>(type: "text", nullable: true),
                    DisplayNames = table.Column<string>(type: "text", nullable: true),
                    JsonWebKeySet = table.Column<string>(type: "text", nullable: true),
                    Permissions = table.Column<string>(type: "text", nullable: true),
                    PostLogoutRedirectUris = table.Column<string>(type: "text", nullable: true),
                    Properties = table.Column<string>(type: "text", nullable: true),
                    RedirectUris = table.Column<string>(type: "text", nullable: true),
                    Requirements = table.Column<string>(type: "text", nullable: true),
                    Settings = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Id is text and is not nullable, so every key value must be supplied by the
                    // store when a row is inserted.
                    table.PrimaryKey("PK_OpenIddictApplications", x => x.Id);
                });

            // Scope definitions. Name is capped at 200 characters, and at 196 it is made unique.
            migrationBuilder.CreateTable(
                name: "OpenIddictScopes",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ConcurrencyToken = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Descriptions = table.Column<string>(type: "text", nullable: true),
                    DisplayName = table.Column<string>(type: "text", nullable: true),
                    DisplayNames = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Properties = table.Column<string>(type: "text", nullable: true),
                    Resources = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenIddictScopes", x => x.Id);
                });

            // Authorizations granted to a subject for an application. Subject allows up to 400
            // characters. ApplicationId is nullable, so an authorization row can exist without an
            // application.
            migrationBuilder.CreateTable(
                name: "OpenIddictAuthorizations",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ApplicationId = table.Column<string>(type: "text", nullable: true),
                    ConcurrencyToken = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Properties = table.Column<string>(type: "text", nullable: true),
                    Scopes = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Subject = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                    Type = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenIddictAuthorizations", x => x.Id);
                    // The full name,
                    // FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId, is 64
                    // characters, one more than PostgreSQL's 63-character identifier limit. It is
                    // therefore cut to 62 characters plus "~". No onDelete is given, so deleting
                    // an application that authorizations still reference is rejected by the
                    // database.
                    table.ForeignKey(
                        name: "FK_OpenIddictAuthorizations_OpenIddictApplications_Application~",
                        column: x => x.ApplicationId,
                        principalTable: "OpenIddictApplications",
                        principalColumn: "Id");
                });

            // Issued tokens. Payload holds the token contents as unbounded text. ReferenceId is
            // capped at 100 characters and made unique at 212. RedemptionDate and ExpirationDate
            // are nullable timestamps with time zone.
            migrationBuilder.CreateTable(
                name: "OpenIddictTokens",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ApplicationId = table.Column<string>(type: "text", nullable: true),
                    AuthorizationId = table.Column<string>(type: "text", nullable: true),
                    ConcurrencyToken = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ExpirationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Payload = table.Column<string>(type: "text", nullable: true),
                    Properties = table.Column<string>(type: "text", nullable: true),
                    RedemptionDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ReferenceId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Status = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Subject = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                    Type = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenIddictTokens", x => x.Id);
                    // This key has no cascade either: an application cannot be deleted while
                    // tokens point at it.
                    table.ForeignKey(
                        name: "FK_OpenIddictTokens_OpenIddictApplications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "OpenIddictApplications",
                        principalColumn: "Id");
                    // Tokens also depend on authorizations, so an authorization with tokens cannot
                    // be deleted until those tokens are removed or unlinked.
                    table.ForeignKey(
                        name: "FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId",
                        column: x => x.AuthorizationId,
                        principalTable: "OpenIddictAuthorizations",
                        principalColumn: "Id");
                });

            // Two applications cannot share a ClientId. PostgreSQL treats NULLs as distinct in a
            // unique index, so several rows with a null ClientId are still allowed.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictApplications_ClientId",
                table: "OpenIddictApplications",
                column: "ClientId",
                unique: true);

            // This composite index leads with ApplicationId. It serves filters on ApplicationId,
            // then Status, Subject and Type in that prefix order. A filter on Subject alone cannot
            // use the index's leading column.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictAuthorizations_ApplicationId_Status_Subject_Type",
                table: "OpenIddictAuthorizations",
                columns: new[] { "ApplicationId", "Status", "Subject", "Type" });

            // Scope names are unique. As at 185, rows with a null Name do not collide.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictScopes_Name",
                table: "OpenIddictScopes",
                column: "Name",
                unique: true);

            // Tokens get the same prefix-ordered composite as authorizations, for lookups by
            // application, status, subject and type.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictTokens_ApplicationId_Status_Subject_Type",
                table: "OpenIddictTokens",
                columns: new[] { "ApplicationId", "Status", "Subject", "Type" });

            // A separate index lets tokens be found by their authorization, for example all tokens
            // of one authorization, without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictTokens_AuthorizationId",
                table: "OpenIddictTokens",
                column: "AuthorizationId");

            // A reference id resolves to at most one token. Tokens without a reference id have a
            // null here and do not conflict.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictTokens_ReferenceId",
                table: "OpenIddictTokens",
                column: "ReferenceId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Scopes have no foreign keys in either direction, so they can go first.
            migrationBuilder.DropTable(
                name: "OpenIddictScopes");

            // Tokens reference both authorizations and applications, so they must be dropped
            // before either of those tables.
            migrationBuilder.DropTable(
                name: "OpenIddictTokens");

            // Authorizations can only be dropped once no token references them.
            migrationBuilder.DropTable(
                name: "OpenIddictAuthorizations");

            // Applications are dropped last, because both other dependent tables pointed at them.
            migrationBuilder.DropTable(
                name: "OpenIddictApplications");
        }
    }
}
