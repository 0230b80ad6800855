/*
 * Batch conversion of kit textures. Folders or files come in through a dialog or drag-and-drop;
 * Adicionar turns each into one row per club folder or per loose kit file, and Casar can match the
 * row to a known club. The rows live in an observable list that feeds the list control and the
 * summary text. Converter_Click sends each kit of the checked, ready rows through ConverterKit on
 * a background task, writes the output into Config.Saida and shows the results as thumbnails.
 * Iniciar has to run before rows are added or matched, because PaisDaPasta and Casar dereference
 * _clubes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Localizacao = FmKits.Localizacao;
using KitConverter.Services;
using Microsoft.Win32;

namespace KitConverter.Views;

public partial class ConversorLote : UserControl
{
	/// <summary>
	/// Reads Configuracao.Atual on every access, so a replaced current configuration is picked up
	/// without caching it here.
	/// </summary>
	private static Configuracao Config => Configuracao.Atual;
	/// <summary>
	/// Bound to Lista in the constructor, and every add, remove or clear re-runs AtualizarResumo.
	/// </summary>
	private readonly ObservableCollection<LinhaClube> _linhas = [];
	/// <summary>
	/// Stays null until Iniciar; PaisDaPasta, Casar and EscolherClube_Click use it with the
	/// null-forgiving operator.
	/// </summary>
	private Clubes? _clubes;
	/// <summary>
	/// Starts as a no-op so status calls made before Iniciar do nothing.
	/// </summary>
	private Action<string> _status = _ => { };
	/// <summary>
	/// True while the Converter_Click loop runs; collar selection and Limpar_Click return early
	/// while it is set.
	/// </summary>
	private bool _convertendo;

	public ConversorLote()
	{
		InitializeComponent();
		// Rebuilds the summary when the language changes, because its text comes from
		// Localizacao.Loc.T.
		Localizacao.Loc.IdiomaMudou += AtualizarResumo;
		Lista.ItemsSource = _linhas;
		_linhas.CollectionChanged += (_, _) => AtualizarResumo();
		PastaSaida.Text = Config.Saida;
		AssinaturaSite.IsChecked = Config.AssinaturaSite;
		// KitPes.PreferirPng is set together with the checkbox, so folders added later list their
		// kits with the saved preference.
		UsarPng.IsChecked = KitPes.PreferirPng = Config.UsarPng;
		MapearFm.IsChecked = Config.MapearFm;
		// Escape closes the enlarged preview only while it is visible, and is marked handled so it
		// goes no further.
		PreviewKeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape && Ampliada.Visibility == Visibility.Visible) { Ampliada.Visibility = Visibility.Collapsed; e.Handled = true; }
		};
		MostrarAssinatura();
		AtualizarResumo();
	}

	public void Iniciar(Clubes clubes, Action<string> status)
	{
		_clubes = clubes;
		_status = status;
	}

	/// <summary>
	/// Re-reads only the output folder and the signature from Config; the PNG and mapping
	/// checkboxes keep their state.
	/// </summary>
	public void Recarregar()
	{
		PastaSaida.Text = Config.Saida;
		AssinaturaSite.IsChecked = Config.AssinaturaSite;
		MostrarAssinatura();
	}

	private Window? Dono => Window.GetWindow(this);

	private void Opcao_Click(object sender, RoutedEventArgs e)
	{
		Config.AssinaturaSite = AssinaturaSite.IsChecked == true;
		Config.Salvar();
	}

	private bool Mapeando => MapearFm.IsChecked == true;

	/// <summary>
	/// Turning mapping on matches only rows without a club, so clubs that were already set stay as
	/// they are; turning it off keeps each Clube and only clears Mapear.
	/// </summary>
	private void MapearFm_Click(object sender, RoutedEventArgs e)
	{
		Config.MapearFm = Mapeando;
		Config.Salvar();
		foreach (var linha in _linhas)
		{
			linha.Mapear = Mapeando;
			if (Mapeando && linha.Clube == null) Casar(linha);
		}
		AtualizarResumo();
	}

	private void UsarPng_Click(object sender, RoutedEventArgs e)
	{
		Config.UsarPng = KitPes.PreferirPng = UsarPng.IsChecked == true;
		Config.Salvar();
		// Every line not marked Solto is rebuilt, because PreferirPng changes which files
		// KitPes.DoClube picks. The club, score and check state are kept per folder and put back
		// afterwards; the club and score only where a club had been matched.
		var soltos = _linhas.Where(l => !l.Solto).ToList();
		if (soltos.Count == 0) return;
		var pastas = soltos.Select(l => l.Pasta).ToList();
		// Pasta is unique among rows because Adicionar and AdicionarSolto skip paths already
		// listed, so ToDictionary gets no duplicate keys.
		var feitas = soltos.ToDictionary(l => l.Pasta, l => (l.Clube, l.Nota, l.Marcado));
		// The rows have to be removed first, because Adicionar skips any club folder that is still
		// in the list.
		foreach (var l in soltos) _linhas.Remove(l);
		// Re-adding runs Casar again when mapping is on; the loop below then overwrites that
		// result with the club and score the row had before.
		foreach (var pasta in pastas) Adicionar(pasta);
		foreach (var l in _linhas)
			if (feitas.TryGetValue(l.Pasta, out var f)) { if (f.Clube != null) { l.Clube = f.Clube; l.Nota = f.Nota; } l.Marcado = f.Marcado; }
	}

	/// <summary>
	/// Falls back to Conversor.FaixaPadrao when Config has no custom signature image.
	/// </summary>
	private void MostrarAssinatura()
		=> AssinaturaImagem.Source = (Config.ImagemAssinatura() ?? Conversor.FaixaPadrao).ParaBitmap();

	private void AbrirAssinatura_Click(object sender, RoutedEventArgs e)
	{
		var a = new OpenFileDialog { Title = Localizacao.Loc.T("ind.tituloAssinatura"), Filter = "Images (*.png;*.jpg)|*.png;*.jpg;*.jpeg" };
		if (a.ShowDialog(Dono) != true) return;
		// If DefinirAssinatura throws, the warning is shown and the checkbox and preview stay
		// unchanged.
		try { Config.DefinirAssinatura(a.FileName); }
		catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
		{
			CaixaWindow.Aviso(Dono, Localizacao.Loc.T("ind.erroImagem"), ex.Message);
			return;
		}
		// Ticks the checkbox, because Converter_Click takes AssinaturaSite from the checkbox, so
		// the next batch uses the new image.
		AssinaturaSite.IsChecked = true;
		MostrarAssinatura();
	}

	private void TrocarSaida_Click(object sender, RoutedEventArgs e)
	{
		var a = new OpenFolderDialog { Title = Localizacao.Loc.T("ind.tituloSaida"), InitialDirectory = Config.Saida };
		if (a.ShowDialog(Dono) != true) return;
		Config.Saida = a.FolderName;
		PastaSaida.Text = a.FolderName;
		Config.Salvar();
	}

	private void AbrirSaida_Click(object sender, RoutedEventArgs e)
	{
		// Creates the folder first, so the shell has an existing folder to open.
		Directory.CreateDirectory(Config.Saida);
		// UseShellExecute opens the folder with the system's default handler instead of running
		// it.
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Config.Saida) { UseShellExecute = true });
	}

	// -------- entrada --------

	private void EscolherPasta_Click(object sender, RoutedEventArgs e)
	{
		var a = new OpenFolderDialog { Title = Localizacao.Loc.T("lote.tituloPasta"), Multiselect = true };
		if (a.ShowDialog(Dono) != true) return;
		foreach (var pasta in a.FolderNames) Adicionar(pasta);
	}

	private void Area_DragOver(object sender, DragEventArgs e)
	{
		// Only file drops are accepted; any other dragged data shows the no-drop cursor.
		e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private void Area_Drop(object sender, DragEventArgs e)
	{
		if (e.Data.GetData(DataFormats.FileDrop) is not string[] caminhos) return;
		foreach (var caminho in caminhos) Adicionar(caminho);
	}

	/// <summary>Adiciona uma pasta de clube ou uma pasta que contém clubes, o arquivo solto eh outra coisa.</summary>
	public void Adicionar(string caminho)
	{
		// A file path is reduced to its folder: dropping a file D:\k\Clube\a.png gives pasta
		// D:\k\Clube, while caminho still holds the file for the loose-file filter below.
		var pasta = File.Exists(caminho) ? Path.GetDirectoryName(caminho)! : caminho;
		if (!Directory.Exists(pasta)) return;
		// Entrou numa pasta de kit pelo nome como o jogador já vê no jogo (elas ficam no
		// "kitchung"), sobe pra pasta do clube em vez de não achar nada.
		if (KitPes.EhPastaDeKit(pasta)) pasta = Path.GetDirectoryName(pasta) ?? pasta;

		var antes = _linhas.Count;
		// EncontrarClubes looks at most four folder levels below pasta; with an FM26 profile the
		// club search is skipped and only loose files are collected.
		var clubes = Perfis.Atual.DeFm26 ? [] : EncontrarClubes(pasta, 4).ToList();
		// No club folder found, so the folder's loose kits are used; when a single file was given,
		// only that file is kept, compared case-insensitively.
		if (clubes.Count == 0)
		{
			var soltos = KitPes.Soltos(pasta, Perfis.Atual.DeFm26);
			// veio um arquivo solto, traz só ele, não o resto da pasta
			if (File.Exists(caminho)) soltos = soltos.Where(k => string.Equals(k.Arquivo, caminho, StringComparison.OrdinalIgnoreCase)).ToList();
			foreach (var k in soltos) AdicionarSolto(k);
		}
		foreach (var clube in clubes)
		{
			// A club already in the list is skipped, comparing paths case-insensitively, so
			// dropping the same folder again adds nothing and reports nothing new.
			if (_linhas.Any(l => string.Equals(l.Pasta, clube, StringComparison.OrdinalIgnoreCase))) continue;
			var linha = new LinhaClube
			{
				Pais = PaisDaPasta(clube),
				NomePasta = Path.GetFileName(clube),
				Pasta = clube,
				Kits = KitPes.DoClube(clube),
				Mapear = Mapeando,
			};
			// Matching happens before Add, so the CollectionChanged summary already counts the
			// matched club.
			if (Mapeando) Casar(linha);
			_linhas.Add(linha);
		}
		// Counts the club rows and the loose rows added by this call together.
		var novas = _linhas.Count - antes;
		_status(novas == 0 ? Localizacao.Loc.T("lote.nadaNovo", caminho) : Localizacao.Loc.T("lote.adicionados", novas, Path.GetFileName(pasta)));
	}

	/// <summary>Um kit solto, direto na pasta que o usuário largou.</summary>
	private void AdicionarSolto(KitPes kit)
	{
		// For a loose row Pasta is the file path itself, so the duplicate check is per file.
		if (_linhas.Any(l => string.Equals(l.Pasta, kit.Arquivo, StringComparison.OrdinalIgnoreCase))) return;
		// "3_3143_Keep out" não é nome de clube nenhum, toma o da pasta onde o arquivo caiu
		var nome = KitPes.NomeSemCodigo(kit.Arquivo);
		// A name under three characters, or one that is only "u" plus digits (for example u21, in
		// any case), is replaced by the name of the folder that holds the file.
		if (nome.Length < 3 || System.Text.RegularExpressions.Regex.IsMatch(nome, @"^u\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
			nome = Path.GetFileName(Path.GetDirectoryName(kit.Arquivo)) ?? nome;
		var linha = new LinhaClube
		{
			Pais = PaisDaPasta(kit.Arquivo),
			NomePasta = nome,
			Pasta = kit.Arquivo,
			Kits = [kit],
			Solto = true,
			NomeArquivo = Path.GetFileName(kit.Arquivo),
			Miniatura = MiniaturaSegura(kit.Arquivo),
			Mapear = Mapeando,
		};
		if (Mapeando) Casar(linha);
		_linhas.Add(linha);
	}

	/// <summary>Miniatura que não abre só deixa a linha sem imagem.</summary>
	private static ImageSource? MiniaturaSegura(string arquivo) { try { return Miniatura(arquivo); } catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException) { return null; } }

	private void EscolherGola_Click(object sender, RoutedEventArgs e)
	{
		// Opens the collar picker on the row's first kit and applies the choice through
		// DefinirGola; it is ignored while converting.
		if (sender is not Button b || b.Tag is not LinhaClube linha || _convertendo) return;
		var janela = new GolaWindow(Dono!, linha.Kits[0].Arquivo, linha.Kits[0].Gola);
		if (janela.ShowDialog() == true && janela.Escolhida is int gola) { linha.DefinirGola(gola); AtualizarResumo(); }
	}

	private void EscolherGolaKit_Click(object sender, RoutedEventArgs e)
	{
		// Same as EscolherGola_Click, but for one kit through its GolaKit.
		if (sender is not Button b || b.Tag is not GolaKit alvo || _convertendo) return;
		var janela = new GolaWindow(Dono!, alvo.Kit.Arquivo, alvo.Kit.Gola);
		if (janela.ShowDialog() == true && janela.Escolhida is int gola) { alvo.Definir(gola); AtualizarResumo(); }
	}

	/// <summary>Pra cada FM o pais fica num nivel, acha subindo enquanto a pasta for de pais conhecido.</summary>
	private string PaisDaPasta(string clube)
	{
		// Checks the parent, grandparent and great-grandparent, and returns the first name that
		// _clubes.EhPais accepts. For example, in A\B\C\Clube an accepted B wins over A.
		var pai = Path.GetDirectoryName(clube);
		for (var i = 0; i < 3 && pai != null; i++, pai = Path.GetDirectoryName(pai))
			if (_clubes!.EhPais(Path.GetFileName(pai))) return Path.GetFileName(pai);
		// If no level is accepted, the immediate parent's name is used, or "" when there is no
		// parent.
		return Path.GetFileName(Path.GetDirectoryName(clube)) ?? "";
	}

	private static IEnumerable<string> EncontrarClubes(string pasta, int profundidade)
	{
		// A club folder is returned without looking inside it; below that, subfolders are visited
		// in case-insensitive order until the depth reaches zero.
		if (KitPes.EhClube(pasta)) { yield return pasta; yield break; }
		if (profundidade == 0) yield break;
		foreach (var sub in Directory.GetDirectories(pasta).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
			foreach (var achada in EncontrarClubes(sub, profundidade - 1)) yield return achada;
	}

	// -------- mapeamento --------

	/// <summary>Casa o clube: o apelido que o usuario ja ensinou ganha de qualquer chute.</summary>
	private void Casar(LinhaClube linha)
	{
		// Conheceu o clube, casa em silêncio, e o apelido é a prova de que foi sim
		// o que ele quis dizer quando cadastrou.
		var escolhido = _clubes!.Escolha(linha.Pais, linha.NomePasta);
		// A saved choice for this country and folder name wins outright with score 1 and skips the
		// fuzzy suggestions.
		if (escolhido != null) { linha.Clube = escolhido; linha.Nota = 1; return; }

		// Asks for up to six suggestions; the code treats the first one as the top score.
		var sugestoes = _clubes.Sugerir(linha.Pais, linha.NomePasta, 6);
		// With no suggestion, or a top score under 0.6, the row is left without a club and with
		// score 0.
		if (sugestoes.Count == 0 || sugestoes[0].Nota < 0.6) { linha.Clube = null; linha.Nota = 0; return; }
		// Entre os de nota praticamente igual fica o mais conhecido (Brasileirão bate Carioca).
		var proximos = sugestoes.Where(s => s.Nota >= 0.8 && s.Nota >= sugestoes[0].Nota - 0.2).ToList();
		var melhor = proximos.Count > 0 ? proximos.MinBy(s => s.Clube.Ordem)! : sugestoes[0];
		linha.Clube = melhor.Clube;
		// mesma nota em dois clubes diferentes, nao da pra afirmar
		var empate = sugestoes.Count > 1 && sugestoes[1].Nota >= sugestoes[0].Nota - 0.01 && sugestoes[1].Clube.Nome == sugestoes[0].Clube.Nome;
		// 0.8 aceita famílias iguais que só mudam o ano (Brasileirao Serie A 2025/2026),
		// escolher entre elas por aproximacao seria chute, o usuario ainda vai conferir.
		linha.Nota = melhor != sugestoes[0] || empate ? Math.Min(melhor.Nota, 0.94) : melhor.Nota;
	}

	private void EscolherClube_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not Button b || b.Tag is not LinhaClube linha) return;
		var janela = new BuscaClubeWindow(Dono!, _clubes!, linha.Pais, linha.NomePasta);
		// Cancelling, or closing without a choice, leaves the row as it was.
		if (janela.ShowDialog() != true || janela.Escolhido == null) return;
		linha.Clube = janela.Escolhido;
		linha.Nota = 1;
		// Stores the country and folder name pair with the chosen club, and the row gets score 1.
		_clubes!.Salvar(linha.Pais, linha.NomePasta, janela.Escolhido);
		AtualizarResumo();
	}

	private void Limpar_Click(object sender, RoutedEventArgs e)
	{
		// Clearing is refused during a batch, because the conversion loop still updates these
		// rows.
		if (_convertendo) return;
		_linhas.Clear();
		_status(Localizacao.Loc.T("lote.limpa"));
	}

	// -------- conversão --------

	private async void Converter_Click(object sender, RoutedEventArgs e)
	{
		// Only rows that are both checked and Pronto are converted.
		var marcadas = _linhas.Where(l => l.Marcado && l.Pronto).ToList();
		if (marcadas.Count == 0) { CaixaWindow.Aviso(Dono!, Localizacao.Loc.T("lote.nada"), _linhas.Count == 0 ? Localizacao.Loc.T("lote.listaVazia") : Localizacao.Loc.T("lote.nenhumComClube")); return; }

		var semClube = _linhas.Count(l => l.Marcado && !l.Pronto);
		// Checked rows that are not ready are left out; the user confirms this before the batch
		// goes on.
		if (semClube > 0 && !CaixaWindow.Confirmar(Dono!, Localizacao.Loc.T("lote.semIdTitulo"), Localizacao.Loc.T("lote.semIdTexto", semClube), Localizacao.Loc.T("lote.continuar"))) return;

		// A loose row is labelled by its title, a club row by its title plus the kit code; the
		// dialog lists at most eight of them.
		var semGola = marcadas.SelectMany(l => l.Kits.Where(k => k.Gola == null).Select(k => l.Solto ? l.Titulo : l.Titulo + " " + k.Codigo)).ToList();
		if (semGola.Count > 0 && !CaixaWindow.Confirmar(Dono!, Localizacao.Loc.T("lote.semGolaTitulo"), Localizacao.Loc.T("lote.semGolaTexto", semGola.Count) + "\n\n" + string.Join("\n", semGola.Take(8)) + (semGola.Count > 8 ? "\n..." : ""), Localizacao.Loc.T("lote.usarGola1"))) return;

		// Mesmo apelido vindo de pastas de epocas diferes (kitchung/kitcholva, Ligue 1/2015)
		// virava dois arquivos com o mesmo nome e um sobrescrevia o outro em silêncio.
		var duplicados = marcadas.SelectMany(l => l.Kits.Select(l.NomeSaida)).GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
		if (duplicados.Count > 0) { CaixaWindow.Aviso(Dono!, Localizacao.Loc.T("lote.duplicadoTitulo"), Localizacao.Loc.T("lote.duplicadoTexto") + "\n\n" + string.Join("\n", duplicados.Take(8))); return; }

		// The flag and the disabled button are set before the first await, so the batch cannot be
		// started twice.
		_convertendo = true;
		BotaoConverter.IsEnabled = false;
		Directory.CreateDirectory(Config.Saida);
		// The signature image is read once and shared by every kit in the batch.
		var op = new OpcoesConversao { AssinaturaSite = AssinaturaSite.IsChecked == true, ImagemAssinatura = Config.ImagemAssinatura() };
		var sobrescrever = Sobrescrever.IsChecked == true;
		// Progress is counted per kit: rows with 3 and 1 kits give a total of 4, so each kit adds
		// 0.25 to a bar that ends at 1.
		var total = marcadas.Sum(l => l.Kits.Count);
		var feitos = 0;
		var erros = 0;
		Progresso.Value = 0;

		foreach (var linha in marcadas)
		{
			linha.Mensagem = Localizacao.Loc.T("lote.convertendo");
			linha.CorMensagem = Cores.Secundario;
			var previas = new List<Previa>();
			var falhas = new List<string>();
			var pulados = 0;
			foreach (var kit in linha.Kits)
			{
				var destino = Path.Combine(Config.Saida, linha.NomeSaida(kit));
				_status($"{linha.NomePasta} {kit.Codigo} → {Path.GetFileName(destino)}");
				try
				{
					// An existing output file is skipped unless Sobrescrever is checked, but its
					// thumbnail is still added below.
					if (sobrescrever || !File.Exists(destino))
						await Task.Run(() => ConverterKit(kit, destino, op));
					else pulados++;
					// a previa vai mesmo pro que ja existia: re-rodar pra revisar é o uso natural do lote
					previas.Add(new Previa(Miniatura(destino), destino, kit.Codigo + " → " + Path.GetFileName(destino)));
				}
				catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
				{
					LogService.Registrar($"Batch: {kit.Codigo} failed: {ex}");
					falhas.Add(kit.Codigo + ": " + ex.Message);
					erros++;
				}
				Progresso.Value = (double)++feitos / total;
			}
			linha.DefinirPrevias(previas);
			if (falhas.Count > 0) { linha.Mensagem = string.Join("\n", falhas); linha.CorMensagem = Cores.Vermelho; }
			else
			{
				// previas has no entry for a failed kit, so the converted count is the number of
				// thumbnails minus the skipped ones: 3 kits with 1 skipped reports 2 converted and
				// 1 skipped.
				linha.Mensagem = pulados > 0 ? Localizacao.Loc.T("lote.convertidosPulados", previas.Count - pulados, pulados) : Localizacao.Loc.T("lote.convertidos", previas.Count);
				linha.CorMensagem = Cores.Verde;
			}
		}

		_convertendo = false;
		BotaoConverter.IsEnabled = true;
		LogService.Registrar($"Batch finished: {feitos} kits, {erros} error(s), output {Config.Saida}");
		_status(erros == 0 ? Localizacao.Loc.T("lote.feito", feitos, Config.Saida) : Localizacao.Loc.T("lote.comErros", erros));
	}

	/// <summary>
	/// Runs on a worker thread. An FM26 profile saves the opened texture through perfil.Final; any
	/// other profile first runs Conversor with batch options plus this kit's Polo and Gola.
	/// </summary>
	private static void ConverterKit(KitPes kit, string destino, OpcoesConversao op)
	{
		var kf21 = Kits.AbrirTextura(kit.Arquivo);
		var perfil = Perfis.Atual;
		if (perfil.DeFm26) { perfil.Final(kf21).SalvarPng(destino); return; }
		var opcoes = new OpcoesConversao
		{
			EscurecerGola = op.EscurecerGola, GolaPolo = kit.Polo, Gola = kit.Gola,
			AssinaturaSite = op.AssinaturaSite, ImagemAssinatura = op.ImagemAssinatura, Tecido = op.Tecido,
		};
		var convertido = Conversor.Converter(kf21, opcoes);
		perfil.Final(convertido.Kit).SalvarPng(destino);
	}

	/// <summary>Versão pequena pra lista.</summary>
	private static ImageSource Miniatura(string caminho)
	{
		var bitmap = new BitmapImage();
		bitmap.BeginInit();
		// OnLoad reads the file completely at EndInit, and IgnoreImageCache makes a re-converted
		// file show its new content.
		bitmap.CacheOption = BitmapCacheOption.OnLoad;
		bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
		// Decodes at 120 pixels wide so a long list does not keep full-size textures in memory.
		bitmap.DecodePixelWidth = 120;
		bitmap.UriSource = new Uri(caminho);
		bitmap.EndInit();
		// Freeze makes the bitmap read-only, so WPF can share it across the list.
		bitmap.Freeze();
		return bitmap;
	}

	private void AbrirPrevia_Click(object sender, RoutedEventArgs e)
	{
		if (sender is Button { Tag: string caminho }) Ampliar(caminho);
	}

	private void AmpliarMiniatura_Click(object sender, MouseButtonEventArgs e)
	{
		if (sender is Image { Tag: string caminho })
		{
			Ampliar(caminho);
			// Marked handled so the click does not also reach the row under the thumbnail.
			e.Handled = true;
		}
	}

	private async void Ampliar(string caminho)
	{
		if (!File.Exists(caminho)) return;
		try
		{
			// alpha 255 na PRÉVIA: converter devolve o alpha que o gerador de kit espera (em 1.x
			// vira assinatura dos replays), mas aqui é imagem, e transparente o WPF pinta de branco
			// em cima do fundo escuro, o "branco" que parece defeito.
			var imagem = await Task.Run(() =>
			{
				var im = Kits.AbrirTextura(caminho);
				// Takes four bytes per pixel with alpha last: a 16-byte buffer has its alpha set
				// to 255 at indices 3, 7, 11 and 15.
				for (var i = 3; i < im.Px.Length; i += 4) im.Px[i] = 255;
				return im.ParaBitmap();
			});
			// The await resumes on the UI thread, so the image control can be set here.
			AmpliadaImagem.Source = imagem;
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
		{
			LogService.Registrar($"Could not open {caminho}: {ex}");
			_status(Localizacao.Loc.T("lote.erroAbrir", Path.GetFileName(caminho), ex.Message));
			return;
		}
		AmpliadaTitulo.Text = Path.GetFileName(caminho);
		Ampliada.Visibility = Visibility.Visible;
		// Takes focus so the PreviewKeyDown handler receives Escape to close the preview.
		Focus();
	}

	private void FecharAmpliada_Click(object sender, RoutedEventArgs e) => Ampliada.Visibility = Visibility.Collapsed;

	private void AtualizarResumo()
	{
		ListaVazia.Visibility = _linhas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		var kits = _linhas.Sum(l => l.Kits.Count);
		var semId = _linhas.Count(l => !l.Pronto);
		// Rows still to check are counted only while mapping is on; rows without a club and kits
		// without a collar are counted either way, and each suffix is added only when its count is
		// above zero.
		var conferir = Mapeando ? _linhas.Count(l => l.Pronto && l.Nota < 0.95) : 0;
		var semGola = _linhas.Sum(l => l.Kits.Count(k => k.Gola == null));
		Resumo.Text = _linhas.Count == 0 ? ""
			: Localizacao.Loc.T("lote.resumo", _linhas.Count, kits) + (semId > 0 ? Localizacao.Loc.T("lote.resumoSemId", semId) : "") + (conferir > 0 ? Localizacao.Loc.T("lote.resumoConferir", conferir) : "") + (semGola > 0 ? Localizacao.Loc.T("lote.resumoSemGola", semGola) : "");
	}
}
