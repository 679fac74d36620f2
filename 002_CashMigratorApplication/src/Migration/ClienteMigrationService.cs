/*
 * Migrates three kinds of source client records into a destination client catalogue over an HTTP
 * API, either as a plan only or as real writes. BuildPlanAsync reads the three source lists and
 * the highest ticket code, shifts en-cuenta and delivery codes by derived offsets, and turns each
 * row into an item with a destination code, resource path and JSON payload. PreviewAsync returns
 * that plan with an empty run id. ExecuteAsync opens a journal run, upserts each item, saves key
 * mappings with payload hashes, and closes the run. Items are changed in place, so the report
 * returns the same objects with their final status and notes.
 */
using System.Net;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Migra clientes de Easy Cash a Cliente de Gartatro:
/// - ClienteTicket: codigo directo (1..N).
/// - ClienteEnCuenta: offset para evitar colisiones (por defecto +10000).
/// - Delivery_Cliente: offset mayor (por defecto +20000).
///
/// Se consulta por GET /api/ElementoGestion/Cliente/{empresa}/{codigo}; si existe se actualiza por PUT y, si no, se crea por POST al mismo path.
/// </summary>
public sealed class ClienteMigrationService
{
	/// <summary>
	/// Defaults used by ResolveOffset unless the existing highest code has already reached them.
	/// </summary>
	public const int EnCuentaOffsetPorDefecto = 10000;
	public const int DeliveryOffsetPorDefecto = 20000;

	/// <summary>
	/// Values written to tipo_cliente, one for each source list.
	/// </summary>
	public const int TipoClienteTicket = 1;
	public const int TipoClienteEnCuenta = 2;
	public const int TipoClienteDelivery = 3;

	/// <summary>
	/// A null naming policy keeps the dictionary keys exactly as written. The indented text is also
	/// what ComputeHash hashes, so changing these options changes every stored hash.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = null
	};

	private readonly ICatalogSourceReader _sourceReader;
	private readonly IJalvoTixClient _apiClient;
	private readonly IMigrationJournal _journal;
	private readonly ILogger<ClienteMigrationService> _logger;

	public ClienteMigrationService(
		ICatalogSourceReader sourceReader,
		IJalvoTixClient apiClient,
		IMigrationJournal journal,
		ILogger<ClienteMigrationService> logger)
	{
		_sourceReader = sourceReader;
		_apiClient = apiClient;
		_journal = journal;
		_logger = logger;
	}

	/// <summary>
	/// Validates, builds the plan and reports it without creating a journal run or calling the API;
	/// items that failed offset checks still appear with Error status.
	/// </summary>
	public async Task<CatalogMigrationReport> PreviewAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
	{
		EnsureSelection(profile);
		var items = await BuildPlanAsync(profile, cancellationToken);
		return CreateReport(Guid.Empty, profile, items);
	}

	public async Task<CatalogMigrationReport> ExecuteAsync(
		MigrationProfile profile,
		IProgress<MigrationProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		EnsureSelection(profile);
		var mode = profile.SimulationMode ? "ClienteSimulation" : "ClienteWrite";
		// The run is created before the plan is read, so a failure while reading the sources still
		// reaches the catch below and marks the run Failed.
		var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, mode, cancellationToken);

		try
		{
			var items = await BuildPlanAsync(profile, cancellationToken);
			var total = items.Count;
			var current = 0;

			foreach (var item in items)
			{
				current++;
				MigrationProgressReporter.Report(progress, current, total, "Clientes");

				// Items that failed during planning keep their Error status and "{}" payload, and
				// no request is sent for them.
				if (item.Status == MigrationItemStatus.Error)
					continue;

				// Simulation sends nothing, but mappings and the run are still journalled, under
				// the simulation mode label.
				if (profile.SimulationMode)
				{
					item.Status = MigrationItemStatus.Planned;
					item.Notes = string.IsNullOrWhiteSpace(item.Notes)
						? "Simulación: no se envió a Gartatro."
						: item.Notes + " Simulación: no se envió a Gartatro.";
					continue;
				}

				await UpsertAsync(profile, item, cancellationToken);
			}

			// Destination key has the form empresa:codigo, for example "5:13042".
			var mappings = items.Select(i => new KeyMappingRecord
			{
				EntityType = CatalogEntityKind.Cliente.ToString(),
				SourceKey = BuildSourceKey(profile.CodigoLocal, i),
				DestinationKey = $"{i.DestinationEmpresa}:{i.DestinationCodigo}",
				PayloadHash = ComputeHash(i.PayloadJson),
				Status = i.Status,
				Notes = i.Notes
			});
			await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

			// In simulation only planning errors can make the run Failed.
			var status = items.Any(i => i.Status == MigrationItemStatus.Error)
				? MigrationRunStatus.Failed
				: MigrationRunStatus.Succeeded;
			await _journal.CompleteRunAsync(run.Id, status, cancellationToken);
			return CreateReport(run.Id, profile, items);
		}
		catch
		{
			// CancellationToken.None lets the run be closed even when cancellation of the caller's
			// token caused the exception; the original exception is then rethrown.
			await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
			throw;
		}
	}

	private async Task<List<CatalogMigrationItem>> BuildPlanAsync(MigrationProfile profile, CancellationToken cancellationToken)
	{
		var tickets = await _sourceReader.ReadClientesTicketAsync(profile, cancellationToken);
		var enCuenta = await _sourceReader.ReadClientesEnCuentaAsync(profile, cancellationToken);
		var delivery = await _sourceReader.ReadDeliveryClientesAsync(profile, cancellationToken);
		var maxTicket = await _sourceReader.ReadMaxClienteTicketCodigoAsync(profile, cancellationToken);

		// Both offsets are derived against their own default: the en-cuenta one from the highest
		// ClienteTicket code, the delivery one from the highest en-cuenta destination code (or the
		// highest ClienteTicket code when there are no en-cuenta clients).
		var enCuentaOffset = ResolveOffset(EnCuentaOffsetPorDefecto, maxTicket);
		// Example: maxTicket 12000 gives enCuentaOffset 13000. With a highest en-cuenta code of
		// 500, Max(12000, 13500) is 13500, which is below 20000, so deliveryOffset stays 20000.
		// With a highest en-cuenta code of 8000 the value is 21000, so deliveryOffset becomes
		// 22000. A null maxTicket counts as 0 here.
		var deliveryOffset = ResolveOffset(DeliveryOffsetPorDefecto,
			enCuenta.Count == 0 ? maxTicket : Math.Max(maxTicket ?? 0, enCuentaOffset + enCuenta.Max(r => r.Codigo)));

		var items = new List<CatalogMigrationItem>();
		// This order (ticket, then en-cuenta, then delivery) is the order of progress reports and
		// API calls.
		items.AddRange(tickets.Select(row => BuildClienteTicket(row, profile)));
		items.AddRange(enCuenta.Select(row => BuildClienteEnCuenta(row, profile, enCuentaOffset)));
		items.AddRange(delivery.Select(row => BuildDeliveryCliente(row, profile, deliveryOffset)));
		return items;
	}

	/// <summary>
	/// Example: with default 10000, max 9999 or null gives 10000, and max 10000 gives 11000. The
	/// margin above the highest code is a fixed 1000.
	/// </summary>
	public static int ResolveOffset(int offsetPorDefecto, int? maxClienteTicketCodigo)
	{
		if (maxClienteTicketCodigo is { } max && max >= offsetPorDefecto)
			return max + 1000;

		return offsetPorDefecto;
	}

	public static int ResolveEnCuentaOffset(int? maxClienteTicketCodigo) =>
		ResolveOffset(EnCuentaOffsetPorDefecto, maxClienteTicketCodigo);

	/// <summary>
	/// Compares against the ticket code only, whereas BuildPlanAsync also takes the highest
	/// en-cuenta destination code into account for the delivery offset.
	/// </summary>
	public static int ResolveDeliveryOffset(int? maxClienteTicketCodigo) =>
		ResolveOffset(DeliveryOffsetPorDefecto, maxClienteTicketCodigo);

	/// <summary>
	/// Ticket clients keep their source code as destination code, with no offset and no range
	/// check. Situacion is "B" only when Activo is false, otherwise "A".
	/// </summary>
	private static CatalogMigrationItem BuildClienteTicket(ClienteTicketSourceRow row, MigrationProfile profile)
	{
		var situacion = row.Activo == false ? "B" : "A";
		var item = new CatalogMigrationItem
		{
			EntityKind = CatalogEntityKind.Cliente,
			SourceCodigo = row.Codigo,
			SourceDescripcion = row.Nombre,
			DestinationEmpresa = profile.GartatroEmpresa,
			DestinationCodigo = row.Codigo,
			ResourcePath = $"/api/ElementoGestion/Cliente/{profile.GartatroEmpresa}/{row.Codigo}",
			Notes = "Origen=ClienteTicket."
		};

		var payload = BuildPayload(
			profile.GartatroEmpresa,
			row.Codigo,
			situacion,
			TipoClienteTicket,
			row.Nombre,
			row.Direccion,
			row.Poblacion,
			row.Provincia,
			row.Pais,
			row.CPostal,
			row.Telefono,
			row.Telefono2,
			row.Cif,
			row.Email,
			row.Memo);

		// The card number only goes into the notes and is never sent in the payload.
		if (row.Tarjeta is > 0)
			item.Notes = $"{item.Notes} Tarjeta Easy Cash={row.Tarjeta}.";

		item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
		return item;
	}

	private static CatalogMigrationItem BuildClienteEnCuenta(ClienteEnCuentaSourceRow row, MigrationProfile profile, int offset)
	{
		var situacion = row.Activo == false ? "B" : "A";
		// An Error item returned by CreateOffsetItem is passed on as is, with "{}" as payload and
		// an empty path.
		var item = CreateOffsetItem(profile, row.Codigo, row.Nombre, origen: "ClienteEnCuenta", offset);
		if (item.Status == MigrationItemStatus.Error)
			return item;

		// Pais and memo are passed as null, so the payload has no nombre_pais or observ keys.
		var payload = BuildPayload(
			profile.GartatroEmpresa,
			item.DestinationCodigo,
			situacion,
			TipoClienteEnCuenta,
			row.Nombre,
			row.Direccion,
			row.Poblacion,
			row.Provincia,
			pais: null,
			row.CPostal,
			row.Telefono,
			row.Telefono2,
			row.Cif,
			row.Email,
			memo: null);

		if (row.Tarjeta is > 0)
			item.Notes = $"{item.Notes} Tarjeta Easy Cash={row.Tarjeta}.";

		item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
		return item;
	}

	private static CatalogMigrationItem BuildDeliveryCliente(DeliveryClienteSourceRow row, MigrationProfile profile, int offset)
	{
		var item = CreateOffsetItem(profile, row.Codigo, row.Nombre, origen: "Delivery_Cliente", offset);
		if (item.Status == MigrationItemStatus.Error)
			return item;

		// Delivery clients are always sent as active, and Observaciones fills observ.
		var payload = BuildPayload(
			profile.GartatroEmpresa,
			item.DestinationCodigo,
			situacion: "A",
			TipoClienteDelivery,
			row.Nombre,
			row.Direccion,
			row.Poblacion,
			row.Provincia,
			pais: null,
			row.CPostal,
			row.Telefono,
			telefono2: null,
			cif: null,
			row.Email,
			row.Observaciones);

		item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
		return item;
	}

	private static CatalogMigrationItem CreateOffsetItem(
		MigrationProfile profile,
		int sourceCodigo,
		string nombre,
		string origen,
		int offset)
	{
		// The sum is done in long so it cannot wrap before the range check. Example: 2147480000 +
		// 20000 = 2147500000 is above int.MaxValue and gives Error. Likewise -20000 + 20000 = 0 is
		// below 1 and gives Error.
		var candidato = (long)sourceCodigo + offset;
		var item = new CatalogMigrationItem
		{
			EntityKind = CatalogEntityKind.Cliente,
			SourceCodigo = sourceCodigo,
			SourceDescripcion = nombre,
			DestinationEmpresa = profile.GartatroEmpresa,
			Notes = $"Origen={origen}. Codigo Easy Cash={sourceCodigo}; offset={offset}."
		};

		if (candidato is < 1 or > int.MaxValue)
		{
			item.Status = MigrationItemStatus.Error;
			// The note is replaced here, but it keeps the "Origen=" prefix that BuildSourceKey
			// searches for.
			item.Notes = $"Origen={origen}. Codigo destino {candidato} no cabe en int (Codigo={sourceCodigo}, offset={offset}).";
			item.PayloadJson = "{}";
			item.ResourcePath = string.Empty;
			return item;
		}

		var codigo = (int)candidato;
		item.DestinationCodigo = codigo;
		item.ResourcePath = $"/api/ElementoGestion/Cliente/{profile.GartatroEmpresa}/{codigo}";
		return item;
	}

	private static Dictionary<string, object?> BuildPayload(
		int empresa,
		int codigo,
		string situacion,
		int tipoCliente,
		string nombre,
		string? direccion,
		string? poblacion,
		string? provincia,
		string? pais,
		string? cPostal,
		string? telefono,
		string? telefono2,
		string? cif,
		string? email,
		string? memo)
	{
		// The name fills both nom_comerc and nom_fis. These six keys are always sent, while the
		// optional keys below are added only when they have a value.
		var payload = new Dictionary<string, object?>
		{
			["empresa"] = empresa,
			["codigo"] = codigo,
			["situacion"] = situacion,
			["tipo_cliente"] = tipoCliente,
			["nom_comerc"] = nombre,
			["nom_fis"] = nombre
		};

		AddIfPresent(payload, "dir_fis", direccion);
		AddIfPresent(payload, "nombre_poblacion", poblacion);
		AddIfPresent(payload, "nombre_provincia", provincia);
		AddIfPresent(payload, "nombre_pais", pais);
		AddIfPresent(payload, "cp", cPostal);
		AddIfPresent(payload, "telf", telefono);
		AddIfPresent(payload, "telf2", telefono2);
		AddIfPresent(payload, "nif", cif);
		AddIfPresent(payload, "email", email);
		AddIfPresent(payload, "observ", memo);
		return payload;
	}

	private static void AddIfPresent(Dictionary<string, object?> payload, string key, string? value)
	{
		// Blank or whitespace-only values are left out rather than sent as empty strings, and kept
		// values are trimmed.
		if (!string.IsNullOrWhiteSpace(value))
			payload[key] = value.Trim();
	}

	private static string BuildSourceKey(int codigoLocal, CatalogMigrationItem item)
	{
		// The origin is recovered from the Notes text, so every note must keep its "Origen=..."
		// marker, and any item without one counts as "ticket". Example result: "7:encuenta:42".
		var origen = item.Notes?.Contains("Origen=Delivery_Cliente", StringComparison.Ordinal) == true
			? "delivery"
			: item.Notes?.Contains("Origen=ClienteEnCuenta", StringComparison.Ordinal) == true
				? "encuenta"
				: "ticket";

		return $"{codigoLocal}:{origen}:{item.SourceCodigo}";
	}

	private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
	{
		try
		{
			// The GET decides between PUT and POST on the same path.
			var existing = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
			// On 401 or 403 the item stops here, and no PUT or POST is tried.
			if (existing.StatusCode is 401 or 403)
			{
				item.HttpStatus = existing.StatusCode;
				item.Status = MigrationItemStatus.Error;
				item.Notes = $"{item.Notes} API key rechazada al consultar Cliente.";
				return;
			}

			// A 2xx response whose body contains one of the not-found markers counts as missing,
			// so the item is created instead of updated.
			var jaExiste = existing.IsSuccessStatusCode && !LooksLikeMissing(existing.Body, existing.StatusCode);

			if (jaExiste)
			{
				var updated = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
				item.HttpStatus = updated.StatusCode;

				if (updated.IsSuccessStatusCode)
				{
					item.Status = MigrationItemStatus.Updated;
					item.Notes = string.IsNullOrWhiteSpace(item.Notes)
						? "Cliente ya existía; actualizado (PUT)."
						: $"{item.Notes} Actualizado (PUT).";
					return;
				}

				// A failed PUT falls through to POST only when the response looks like a missing
				// record. Any other failure ends the item as Error.
				if (!LooksLikeMissing(updated.Body, updated.StatusCode) &&
				    updated.StatusCode is not ((int)HttpStatusCode.NotFound or (int)HttpStatusCode.MethodNotAllowed))
				{
					item.Status = MigrationItemStatus.Error;
					item.Notes = $"{item.Notes} PUT falló HTTP {updated.StatusCode}: {Truncate(updated.Body)}";
					return;
				}
			}

			// Reached when the GET found no record or the PUT answered as if none existed.
			var response = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
			item.HttpStatus = response.StatusCode;
			if (response.IsSuccessStatusCode)
			{
				item.Status = MigrationItemStatus.Created;
				item.Notes = string.IsNullOrWhiteSpace(item.Notes) ? "Cliente creado (POST)." : $"{item.Notes} Creado (POST).";
			}
			else
			{
				item.Status = MigrationItemStatus.Error;
				item.Notes = $"{item.Notes} POST falló HTTP {response.StatusCode}: {Truncate(response.Body)}";
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
		{
			_logger.LogWarning(ex, "Error migrando Cliente {Codigo}", item.DestinationCodigo);
			item.Status = MigrationItemStatus.Error;
			item.Notes = $"{item.Notes} {ex.Message}";
		}
	}

	private static bool LooksLikeMissing(string body, int statusCode)
	{
		// 404 and 405 always count as missing. Other status codes count as missing only if the
		// body contains one of the two markers, compared case-insensitively.
		if (statusCode is (int)HttpStatusCode.NotFound or (int)HttpStatusCode.MethodNotAllowed)
			return true;
		if (string.IsNullOrWhiteSpace(body))
			return false;
		return body.Contains("No existe", StringComparison.OrdinalIgnoreCase) ||
		       body.Contains("ElementoNoExiste", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// RunId is Guid.Empty for previews; GeneratedAtUtc is the time the report is built.
	/// </summary>
	private static CatalogMigrationReport CreateReport(Guid runId, MigrationProfile profile, IReadOnlyList<CatalogMigrationItem> items) =>
		new()
		{
			RunId = runId,
			GeneratedAtUtc = DateTime.UtcNow,
			SimulationMode = profile.SimulationMode,
			CodigoLocal = profile.CodigoLocal,
			GartatroEmpresa = profile.GartatroEmpresa,
			Items = items
		};

	/// <summary>
	/// Runs before any read or journal call, so an incomplete profile creates no run.
	/// </summary>
	private static void EnsureSelection(MigrationProfile profile)
	{
		if (profile.CodigoLocal <= 0)
			throw new InvalidOperationException("Seleccione un CodigoLocal en la pestaña Conexión.");
		if (profile.GartatroEmpresa <= 0)
			throw new InvalidOperationException("Seleccione una Empresa Gartatro en la pestaña Conexión.");
		if (profile.GartatroRestaurante <= 0)
			throw new InvalidOperationException("Seleccione un Restaurante Gartatro en la pestaña Conexión.");
		if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
			throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
	}

	/// <summary>
	/// Uppercase hexadecimal SHA-256 of the UTF-8 payload; "{}" error items also get a hash.
	/// </summary>
	private static string ComputeHash(string payload) =>
		Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));

	/// <summary>
	/// Example: a 200-character body becomes its first 180 characters plus "…", and a blank body
	/// becomes an empty string.
	/// </summary>
	private static string Truncate(string value, int max = 180)
	{
		if (string.IsNullOrWhiteSpace(value))
			return string.Empty;
		var trimmed = value.Trim();
		return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
	}
}
