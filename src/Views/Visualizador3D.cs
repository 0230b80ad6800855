using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace KitConverter.Views;

/// <summary>
/// Visualizador 3D do kit: as três peças (camiseta de manga curta, shorts e
/// meiões) vestidas com a textura que estiver sendo editada.
/// </summary>
public sealed class Visualizador3D : Border
{
    private static readonly string[] Pecas =
        ["KitShortSleeveTop_Male_01_LOD0", "KitShorts_Male_01_LOD0", "KitSocks_Male_01_LOD0"];

    /// <summary>O corpo de referência é carregado uma vez e compartilhado por todos os
    /// visualizadores; a geometria é congelada.</summary>
    private static readonly Lazy<(MeshGeometry3D[] Malhas, Point3D Centro, double Altura)> Modelo = new(Carregar);

    /// <summary>
    /// Runs once through the Lazy; a missing resource throws here and again on each later access to
    /// Modelo.Value.
    /// </summary>
    private static (MeshGeometry3D[] Malhas, Point3D Centro, double Altura) Carregar()
    {
        // Os modelos vêm de recursos embutidos, lidos pelo nome.
        MeshGeometry3D[] malhas = Pecas.Select(n => LerObj("3d/" + n + ".obj")).ToArray();

        // O centro da caixa que envolve as peças é o ponto em volta do qual a figura gira;
        // a altura regula a distância da câmera.
        Rect3D tamanho = Rect3D.Empty;
        // Rect3D is a struct: Union must be called on the local so the box grows, starting from
        // Empty.
        foreach (MeshGeometry3D malha in malhas)
            tamanho.Union(malha.Bounds);

        // Centre of the combined box; a box from Y 0 to 1.8 gives a centre Y of 0.9 and Altura
        // 1.8.
        var centro = new Point3D(tamanho.X + tamanho.SizeX / 2, tamanho.Y + tamanho.SizeY / 2, tamanho.Z + tamanho.SizeZ / 2);
        return (malhas, centro, tamanho.SizeY);
    }

    public Visualizador3D()
    {
        Background = Brushes.Transparent;
        ClipToBounds = true;
        Child = _vista;
        _vista.Camera = _camera;

        (MeshGeometry3D[] malhas, Point3D centro, double altura) = Modelo.Value;
        var grupo = new Model3DGroup();
        grupo.Children.Add(new AmbientLight(Color.FromRgb(105, 105, 105)));
        grupo.Children.Add(new DirectionalLight(Color.FromRgb(165, 165, 165), new Vector3D(-0.45, -0.35, -1)));
        grupo.Children.Add(new DirectionalLight(Color.FromRgb(70, 70, 75), new Vector3D(0.8, -0.1, -0.3)));
        grupo.Children.Add(new DirectionalLight(Color.FromRgb(60, 60, 60), new Vector3D(0.2, -0.3, 1)));

        foreach (MeshGeometry3D malha in malhas)
        {
            var material = new GeometryModel3D(malha, new DiffuseMaterial(Brushes.Gray))
            {
                BackMaterial = new DiffuseMaterial(Brushes.DimGray)
            };
            _modelos.Add(material);
            grupo.Children.Add(material);
        }

        var transformacoes = new Transform3DGroup();
        // Translate first so both rotations turn the figure about its own centre, not the model
        // origin.
        transformacoes.Children.Add(new TranslateTransform3D(-centro.X, -centro.Y, -centro.Z));
        // Yaw is applied before pitch, so vertical drag always tilts toward the fixed camera
        // whatever the turn.
        transformacoes.Children.Add(new RotateTransform3D(_giroY));
        transformacoes.Children.Add(new RotateTransform3D(_giroX));
        grupo.Transform = transformacoes;

        _vista.Children.Add(new ModelVisual3D { Content = grupo });

        Cursor = Cursors.SizeAll;
        Reiniciar();

        MouseLeftButtonDown += (_, e) =>
        {
            // Duplo clique volta ao enquadre inicial; o segundo clique do duplo
            // não começa um arraste.
            if (e.ClickCount == 2)
            {
                Reiniciar();
                return;
            }
            // _inicio keeps the press point for the tap test; _arraste moves with each MouseMove.
            _arraste = _inicio = e.GetPosition(this);
            CaptureMouse();
        };
        MouseLeftButtonUp += (_, e) =>
        {
            // A release without a matching press, such as the second click of a double click, is
            // ignored.
            if (_arraste is null)
                return;
            _arraste = null;
            ReleaseMouseCapture();
            // Soltar parado no mesmo ponto é um toque simples, não um
            // arraste de meio pixel — e aí é o toque que o chamador ouve.
            if ((e.GetPosition(this) - _inicio).Length < 4)
                Clicado?.Invoke();
        };
        MouseMove += (_, e) =>
        {
            if (_arraste is not Point antes)
                return;
            Point agora = e.GetPosition(this);
            _giroY.Angle += (agora.X - antes.X) * 0.6;
            // Pitch is limited to ±60 degrees so the figure cannot flip over; yaw has no limit.
            _giroX.Angle = Math.Clamp(_giroX.Angle + (agora.Y - antes.Y) * 0.4, -60, 60);
            _arraste = agora;
        };
        MouseWheel += (_, e) =>
        {
            // Each notch zooms by a fixed factor, kept between half and six times the model
            // height; with height 1.8 that is 0.9 to 10.8.
            _distancia = Math.Clamp(
                _distancia * (e.Delta > 0 ? 0.88 : 1.14),
                altura * 0.5, altura * 6);
            Posicionar();
        };
    }

    /// <summary>Textura a partir do quadro que está sendo editado; null mostra cinza liso.</summary>
    public void DefinirTextura(ImageSource? textura)
    {
        Material frente, verso;
        if (textura is null)
        {
            // One shared plain material for both sides; the front is the same gray the meshes
            // start with.
            frente = verso = new DiffuseMaterial(Brushes.Gray);
        }
        else
        {
            // Viewport absoluto 0..1: as coordenadas UV da malha mapeiam a imagem inteira.
            var material = new ImageBrush(textura) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1) };
            RenderOptions.SetBitmapScalingMode(material, BitmapScalingMode.HighQuality);
            // Frozen once and shared by both materials and all three pieces.
            material.Freeze();

            // Frente com um brilho especular discreto.
            var brilho = new MaterialGroup();
            brilho.Children.Add(new DiffuseMaterial(material));
            brilho.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(38, 38, 38)), 18));
            frente = brilho;

            // Verso um pouco escurecido.
            var liso = new MaterialGroup();
            liso.Children.Add(new DiffuseMaterial(material));
            // A translucent black layer over the texture dims the inside of the garments.
            liso.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0))));
            verso = liso;
        }
        foreach (GeometryModel3D m in _modelos)
        {
            m.Material = frente;
            m.BackMaterial = verso;
        }
    }

    private void Reiniciar()
    {
        _giroY.Angle = _giroX.Angle = 0;
        // With Afastamento at 3.4, a model 1.8 tall starts 6.12 units from the centre.
        _distancia = Modelo.Value.Altura * Afastamento;
        Posicionar();
    }

    // Distância inicial da vista em múltiplos da altura do modelo.
    private const double Afastamento = 3.4;

    private readonly Viewport3D _vista = new() { ClipToBounds = true };
    private readonly PerspectiveCamera _camera = new() { FieldOfView = 30 };
    private readonly AxisAngleRotation3D _giroY = new(new Vector3D(0, 1, 0), 0);
    private readonly AxisAngleRotation3D _giroX = new(new Vector3D(1, 0, 0), 0);
    private readonly List<GeometryModel3D> _modelos = [];
    private double _distancia;
    private Point? _arraste;
    private Point _inicio;

    /// <summary>Disparado por um toque sem arraste.</summary>
    public event Action? Clicado;

    private void Posicionar()
    {
        // The camera never moves sideways: turning comes from the model transform, so only
        // distance changes here.
        _camera.Position = new Point3D(0, 0, _distancia);
        _camera.LookDirection = new Vector3D(0, 0, -1);
        _camera.UpDirection = new Vector3D(0, 1, 0);
    }

    // Lê um .obj embutido como recurso: posições, UVs, normais e faces.
    private static MeshGeometry3D LerObj(string recurso)
    {
        using Stream fluxo = typeof(Visualizador3D).Assembly.GetManifestResourceStream(recurso)
            ?? throw new FileNotFoundException(recurso);
        using var leitor = new StreamReader(fluxo);

        var posicoes = new List<Point3D>();
        var uvs = new List<Point>();
        var normais = new List<Vector3D>();
        var malha = new MeshGeometry3D();

        for (string? linha = leitor.ReadLine(); linha is not null; linha = leitor.ReadLine())
        {
            // Empty entries are dropped so repeated spaces do not shift the fields; lines of other
            // kinds fall through the switch.
            string[] partes = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 0)
                continue;
            switch (partes[0])
            {
                case "v":
                    posicoes.Add(new Point3D(
                        double.Parse(partes[1], CultureInfo.InvariantCulture),
                        double.Parse(partes[2], CultureInfo.InvariantCulture),
                        double.Parse(partes[3], CultureInfo.InvariantCulture)));
                    break;
                case "vn":
                    normais.Add(new Vector3D(
                        double.Parse(partes[1], CultureInfo.InvariantCulture),
                        double.Parse(partes[2], CultureInfo.InvariantCulture),
                        double.Parse(partes[3], CultureInfo.InvariantCulture)));
                    break;
                case "vt":
                    // v na WPF cresce para baixo
                    uvs.Add(new Point(
                        double.Parse(partes[1], CultureInfo.InvariantCulture),
                        1.0 - double.Parse(partes[2], CultureInfo.InvariantCulture)));
                    break;
                case "f":
                    // índices do obj começam em 1; faces viram leque a partir do primeiro vértice
                    (int p, int u, int n)[] canto = partes.Skip(1)
                        .Select(t => t.Split('/'))
                        .Select(t => (p: int.Parse(t[0]) - 1,
                                      u: t.Length > 1 && t[1] != "" ? int.Parse(t[1]) - 1 : -1,
                                      n: t.Length > 2 && t[2] != "" ? int.Parse(t[2]) - 1 : -1))
                        .ToArray();
                    // A face of n corners becomes n−2 triangles; a quad 1,2,3,4 gives 1,2,3 and
                    // 1,3,4.
                    for (int i = 1; i + 1 < canto.Length; i++)
                        foreach ((int p, int u, int n) in new[] { canto[0], canto[i], canto[i + 1] })
                        {
                            // Every corner gets its own vertex, so shared positions are not merged
                            // and UV seams and normals stay per face.
                            malha.TriangleIndices.Add(malha.Positions.Count);
                            malha.Positions.Add(posicoes[p]);
                            // A corner without a UV index samples texture point (0,0).
                            malha.TextureCoordinates.Add(u < 0 ? new Point() : uvs[u]);
                            // A missing or out-of-range normal falls back to +Z instead of
                            // failing.
                            malha.Normals.Add(n >= 0 && n < normais.Count ? normais[n] : new Vector3D(0, 0, 1));
                        }
                    break;
            }
        }
        // Frozen so the one mesh can be shared by all viewers.
        malha.Freeze();
        return malha;
    }
}
