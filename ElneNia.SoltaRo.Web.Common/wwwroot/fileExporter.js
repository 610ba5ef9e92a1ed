// Downloads and uploads for FileExporter (ElneNia.SoltaRo.Web.Common.Utils).
export function save(fileName, mimeType, data) {
    const url = URL.createObjectURL(new Blob([data], { type: mimeType }));
    const link = document.createElement('a');
    link.href = url;
    link.download = fileName || 'download';
    document.body.appendChild(link);
    link.click();
    link.remove();
    URL.revokeObjectURL(url);
}

export async function upload(inputId) {
    const input = document.getElementById(inputId);
    const file = input && input.files && input.files[0];
    if (!file) return null;
    return { name: file.name, contentType: file.type, data: new Uint8Array(await file.arrayBuffer()) };
}
