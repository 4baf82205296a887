#!/usr/bin/env bash
# Comando de inicio do README: compila o launcher e os stand-ins, publica um jogo de exemplo (uma vez),
# serve tudo pelo nginx em localhost, grava o launcher.json ao lado do exe e abre o launcher no
# DISPLAY atual (sobe um Xvfb quando nao ha). Os argumentos vao para o SelnoVan.exe.
# Variaveis: DADOS (pasta de trabalho, padrao /tmp/selnovan-local), PORTA (padrao 8377).
set -eu
repo=$(cd "$(dirname "$0")/.." && pwd)
dados=${DADOS:-/tmp/selnovan-local}
porta=${PORTA:-8377}
saida="$repo/src/bin/Release/net48"
mkdir -p "$dados/bin" "$dados/servidor"

dotnet build "$repo/src/SelnoVan.csproj" -c Release -nologo -v q >/dev/null
mcs -nologo -out:"$dados/bin/publicador.exe" -r:"$saida/SelnoVan.exe" "$repo/stubs/publicador/Publicador.cs"
cp "$saida/SelnoVan.exe" "$repo/stubs/publicador/chave_teste.privada" "$dados/bin/"

if [ ! -f "$dados/servidor/manifesto.json" ]; then
    # jogo de exemplo: texto (vira .gz), binario aleatorio (puro) e duas copias do mesmo conteudo
    fonte="$dados/jogo-fonte"
    mkdir -p "$fonte/dados/copia"
    mcs -nologo -out:"$fonte/AmbarECinza.exe" "$repo/stubs/jogo/Jogo.cs"
    for i in $(seq 1 20000); do echo "linha $i do roteiro da taverna: o ferreiro de ambar conta historias"; done > "$fonte/dados/roteiro.txt"
    head -c 3000000 /dev/urandom > "$fonte/dados/mundo.pak"
    cp "$fonte/dados/mundo.pak" "$fonte/dados/copia/mundo.pak"
    echo "Âmbar e Cinza: jogo de exemplo publicado pelo stand-in." > "$fonte/leia-me.txt"
    mono "$dados/bin/publicador.exe" "$fonte" "$dados/servidor" beta 1 0.9.0 "Beta aberto · versão 0.9" AmbarECinza.exe
fi
cp "$repo/stubs/dados/novidades.json" "$repo/stubs/dados/status.json" "$dados/servidor/"
"$repo/stubs/servidor.sh" iniciar "$dados/servidor" "$porta" "$dados/nginx"

cat > "$saida/launcher.json" <<JSON
{
  "downloads": "http://localhost:$porta/",
  "novidades": "http://localhost:$porta/novidades.json",
  "status": "http://localhost:$porta/status.json",
  "criar_conta": "https://localhost/criar-conta"
}
JSON

export PATH="$repo/stubs/bin:$PATH"
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:77
    pgrep -f "Xvfb :77" >/dev/null || { Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; }
fi
exec mono "$saida/SelnoVan.exe" "$@"
