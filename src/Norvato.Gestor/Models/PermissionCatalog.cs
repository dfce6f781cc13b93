/*
 * Lists each permission code the program knows, with the Portuguese name, description and group
 * name that users see. Codes follow an "area.action" pattern, such as "sales.view" or
 * "backup.restore", and Category holds a group name shared by related codes, such as "Vendas" or
 * "Administração". The list is built once, when the static class is first used, and every read
 * returns that same instance.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// Being a record, two definitions with the same four texts compare equal. Code is the value the
/// checks use, and the other three fields are display text.
/// </summary>
public sealed record PermissionDefinition(string Code, string Name, string Description, string Category);

/// <summary>
/// Every permission code that the program checks, in the order the permission matrix shows them.
/// The start keeps the Permissions table in step with this list.
/// </summary>
public static class PermissionCatalog
{
    /// <summary>
    /// The list holds 34 entries with no repeated Code. Entries of each Category sit next to each
    /// other, from "Geral" through "Administração", so the matrix order keeps each group together.
    /// </summary>
    public static IReadOnlyList<PermissionDefinition> All { get; } =
    [
        new("dashboard.view", "Ver painel", "Abrir o painel com os indicadores da loja.", "Geral"),
        new("pos.use", "Usar o PDV", "Vender no ponto de venda.", "Vendas"),
        new("sales.view", "Ver vendas", "Consultar as vendas e seus detalhes.", "Vendas"),
        new("exchanges.view", "Ver trocas", "Consultar as trocas realizadas.", "Vendas"),
        new("exchanges.manage", "Registrar trocas", "Registrar trocas de mercadorias.", "Vendas"),
        new("cash.view", "Ver caixa", "Consultar sessões e movimentos de caixa.", "Caixa"),
        new("cash.manage", "Operar caixa", "Abrir, movimentar e fechar o caixa.", "Caixa"),
        new("finance.view", "Ver financeiro", "Consultar contas a pagar e a receber.", "Financeiro"),
        new("finance.manage", "Gerenciar financeiro", "Lançar, baixar e cancelar contas.", "Financeiro"),
        new("catalog.manage", "Gerenciar cadastros básicos", "Marcas, categorias, tamanhos e cores.", "Cadastros"),
        new("products.view", "Ver produtos", "Consultar produtos.", "Cadastros"),
        new("products.manage", "Gerenciar produtos", "Cadastrar e alterar produtos.", "Cadastros"),
        new("customers.view", "Ver clientes", "Consultar clientes.", "Cadastros"),
        new("customers.manage", "Gerenciar clientes", "Cadastrar, alterar e excluir clientes.", "Cadastros"),
        new("suppliers.view", "Ver fornecedores", "Consultar fornecedores.", "Cadastros"),
        new("suppliers.manage", "Gerenciar fornecedores", "Cadastrar, alterar e excluir fornecedores.", "Cadastros"),
        new("stock.view", "Ver estoque", "Consultar o estoque e seus movimentos.", "Estoque"),
        new("stock.manage", "Movimentar estoque", "Lançar entradas, saídas, ajustes e inventário.", "Estoque"),
        new("labels.manage", "Gerar etiquetas", "Gerar e imprimir etiquetas.", "Estoque"),
        new("purchases.view", "Ver compras", "Consultar compras.", "Compras"),
        new("purchases.manage", "Registrar compras", "Registrar compras e entradas de mercadoria.", "Compras"),
        new("reports.view", "Ver relatórios", "Gerar relatórios.", "Relatórios"),
        new("documents.view", "Ver documentos", "Visualizar cupons e documentos.", "Documentos"),
        new("documents.print", "Imprimir documentos", "Imprimir cupons, relatórios e fichas.", "Documentos"),
        new("documents.pdf", "Salvar documentos em PDF", "Salvar cupons, relatórios e fichas em PDF.", "Documentos"),
        new("users.manage", "Gerenciar usuários", "Cadastrar usuários e redefinir senhas.", "Administração"),
        new("roles.manage", "Gerenciar perfis", "Definir as permissões de cada perfil.", "Administração"),
        new("backup.view", "Ver backups", "Consultar os backups.", "Administração"),
        new("backup.manage", "Gerenciar backups", "Criar, configurar e excluir backups.", "Administração"),
        new("backup.restore", "Restaurar backup", "Restaurar os dados de um backup.", "Administração"),
        new("updates.view", "Ver atualizações", "Consultar as atualizações do sistema.", "Administração"),
        new("updates.manage", "Gerenciar atualizações", "Baixar e instalar atualizações.", "Administração"),
        new("settings.view", "Ver configurações", "Consultar as configurações da empresa.", "Administração"),
        new("settings.manage", "Alterar configurações", "Alterar as configurações da empresa.", "Administração")
    ];
}
